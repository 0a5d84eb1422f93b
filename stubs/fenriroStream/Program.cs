// Stand-in for the helper streaming service fenriroStream, a program of its own that is not rebuilt:
// it listens on 127.0.0.1 at the port it is given, prints each frame's action and message and
// answers with a frame that carries them back. It encodes and pushes nothing.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"fenriroStream listening on 127.0.0.1:{args[0]}");
while (true)
{
    var client = listener.AcceptTcpClient();
    _ = Task.Run(() => Serve(client));
}

static void Serve(TcpClient client)
{
    using (client)
    {
        var stream = client.GetStream();
        try
        {
            while (true)
            {
                // 4 magic bytes, the total length, then the body: action length, action, message
                // length, message; every length 4 bytes big-endian.
                var header = ReadExact(stream, 8);
                var body = ReadExact(stream, ReadInt(header, 4));
                var actionLength = ReadInt(body, 0);
                var action = Encoding.UTF8.GetString(body, 4, actionLength);
                var message = Encoding.UTF8.GetString(body, actionLength + 8, ReadInt(body, actionLength + 4));
                Console.WriteLine($"{action}: {message}");
                stream.Write(header);
                stream.Write(body);
            }
        }
        catch (EndOfStreamException)
        {
        }
        catch (IOException)
        {
        }
    }
}

static byte[] ReadExact(Stream stream, int count)
{
    var buffer = new byte[count];
    stream.ReadExactly(buffer);
    return buffer;
}

static int ReadInt(byte[] bytes, int offset)
{
    return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
}
