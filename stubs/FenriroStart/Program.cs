// Stand-in for the FenriroStart service that FenriroStartClient connects to, a program of its own
// that is not rebuilt: it listens on 127.0.0.1 at the port it is given and sends back what it receives.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"FenriroStart listening on 127.0.0.1:{args[0]}");
while (true)
{
    var client = listener.AcceptTcpClient();
    _ = Task.Run(() =>
    {
        using (client)
        {
            client.GetStream().CopyTo(client.GetStream());
        }
    });
}
