/*
 * Acts as the helper streaming service for FenriroStreamClient on a free loopback port. Every
 * accepted connection gets its own reader that parses length-prefixed frames. Heartbeat frames
 * only raise a counter, and all other frames are queued for the test to take with Next or
 * NextMany. Reply writes a frame on the latest connection, and DropClient closes that connection
 * to test reconnects. The assembly attribute runs tests one at a time, because the clients under
 * test are configured through static members that all tests share.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FenriRo.TeacherLive.LiveSdk.Tests
{
    /// <summary>
    /// Plays the helper streaming service on 127.0.0.1: keeps each frame it reads (heartbeats
    /// only counted) and can answer or drop the connection.
    /// </summary>
    internal sealed class FakeStreamService : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Only the most recently accepted connection is kept here; Reply and DropClient act on it.
        /// </summary>
        private TcpClient _client;
        /// <summary>
        /// Raw holds the header and body bytes together so tests can check the exact encoding.
        /// </summary>
        public readonly BlockingCollection<(string Action, string Message, byte[] Raw)> Frames = new();
        /// <summary>
        /// Both counters are raised with Interlocked from the reader and accept threads.
        /// </summary>
        public int Heartbeats;
        public int Connections;

        public FakeStreamService()
        {
            _listener.Start();
            // Accepting runs in the background so the constructor returns at once.
            Task.Run(Accept);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void ConnectClient()
        {
            FenriroStreamClient.Ip = "127.0.0.1";
            FenriroStreamClient.Port = Port;
            Assert.True(FenriroStreamClient.Connect());
        }

        public (string Action, string Message, byte[] Raw) Next()
        {
            // Fails the test if no frame arrives within five seconds.
            Assert.True(Frames.TryTake(out var frame, 5000), "no frame came");
            return frame;
        }

        public string[] NextMany(int count)
        {
            // Formats each frame as "action=message", for example set_frame_rate and 20 give
            // "set_frame_rate=20".
            return Enumerable.Range(0, count).Select(_ => { var f = Next(); return f.Action + "=" + f.Message; }).ToArray();
        }

        public void Reply(string action, string message)
        {
            var a = Encoding.UTF8.GetBytes(action);
            var m = Encoding.UTF8.GetBytes(message);
            // The total length covers the body: both 4-byte length fields plus the two strings.
            // For example, "status" (6 bytes) and "pushing" (7 bytes) give 6 + 7 + 8 = 21.
            var frame = new byte[] { 88, 84, 72, 75 }.Concat(Int(a.Length + m.Length + 8)).Concat(Int(a.Length))
                .Concat(a).Concat(Int(m.Length)).Concat(m).ToArray();
            _client.GetStream().Write(frame);
        }

        public void WaitForHeartbeat()
        {
            // Polls for up to 150 × 100 ms = 15 s, which is longer than the 10-second heartbeat
            // interval the tests name.
            for (var i = 0; i < 150 && Heartbeats == 0; i++) Thread.Sleep(100);
            Assert.True(Heartbeats >= 1, "no heartbeat came");
        }

        public void DropClient()
        {
            _client.Close();
        }

        public void Dispose()
        {
            _listener.Stop();
            _client?.Close();
        }

        private static byte[] Int(int value)
        {
            // Big-endian, the reverse of ReadInt.
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static int ReadInt(byte[] bytes, int offset)
        {
            return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    // Throws SocketException once Dispose stops the listener, which ends this
                    // loop.
                    var client = _listener.AcceptTcpClient();
                    _client = client;
                    Interlocked.Increment(ref Connections);
                    // Each reader captures its own stream, so a reader for an older connection
                    // runs until that connection closes.
                    Task.Run(() => Read(client.GetStream()));
                }
            }
            catch (SocketException)
            {
            }
        }

        private void Read(NetworkStream stream)
        {
            try
            {
                while (true)
                {
                    var header = new byte[8];
                    stream.ReadExactly(header);
                    // Bytes 4 to 7 of the header give the body length; the four magic bytes are
                    // not checked.
                    var body = new byte[ReadInt(header, 4)];
                    stream.ReadExactly(body);
                    var actionLength = ReadInt(body, 0);
                    var action = Encoding.UTF8.GetString(body, 4, actionLength);
                    // The message starts after the action length field (4 bytes), the action, and
                    // the message length field (4 bytes), so at actionLength + 8.
                    var message = Encoding.UTF8.GetString(body, actionLength + 8, ReadInt(body, actionLength + 4));
                    if (action == "heartbeat") Interlocked.Increment(ref Heartbeats);
                    else Frames.Add((action, message, header.Concat(body).ToArray()));
                }
            }
            catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException)
            {
            }
        }
    }
}
