/*
 * Tests FenriroStartClient against a plain TcpListener on a free loopback port that plays the
 * server. Text goes both ways as UTF-8 with no framing, and each message the client receives is
 * added to _messages through ProcessMessage. The tests cover sending and receiving, Reconnect,
 * Dispose, a UTF-8 character split across reads, and checks that a reconnected client keeps a
 * single read loop.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace FenriRo.TeacherLive.LiveSdk.Tests
{
    public class FenriroStartClientTests
    {
        private readonly BlockingCollection<string> _messages = new BlockingCollection<string>();

        /// <summary>
        /// Connect can succeed before AcceptTcpClient is called, because the listener's backlog
        /// completes the TCP handshake; each test accepts the connection itself.
        /// </summary>
        private TcpListener ConnectToListener()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            FenriroStartClient.Ip = "127.0.0.1";
            FenriroStartClient.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            FenriroStartClient.ProcessMessage = _messages.Add;
            Assert.True(FenriroStartClient.Connect());
            return listener;
        }

        [Fact]
        public void Connect_sends_and_receives_reconnects_and_disposes()
        {
            var listener = ConnectToListener();
            using var server = listener.AcceptTcpClient();
            Assert.True(FenriroStartClient.IsConnected());

            FenriroStartClient.SendMsg("hello");
            var buffer = new byte[16];
            Assert.Equal("hello", Encoding.UTF8.GetString(buffer, 0, server.GetStream().Read(buffer)));
            server.GetStream().Write(Encoding.UTF8.GetBytes("welcome"));
            Assert.True(_messages.TryTake(out var message, 5000));
            Assert.Equal("welcome", message);

            // Reconnect opens a new connection, which the listener accepts as a second client.
            FenriroStartClient.Reconnect();
            using var second = listener.AcceptTcpClient();
            FenriroStartClient.SendMsg("again");
            Assert.Equal("again", Encoding.UTF8.GetString(buffer, 0, second.GetStream().Read(buffer)));

            FenriroStartClient.Dispose();
            Assert.False(FenriroStartClient.IsConnected());
            listener.Stop();
        }

        [Fact]
        public void A_character_cut_between_reads_is_decoded_whole_and_a_close_ends_the_loop_without_an_empty_message()
        {
            var listener = ConnectToListener();
            using (var server = listener.AcceptTcpClient())
            {
                // "aé" is three bytes, and é takes two of them. Writing two bytes first splits é,
                // so the client must pass "a" and then "é" when the last byte comes, not a broken
                // character.
                var bytes = Encoding.UTF8.GetBytes("aé");
                server.GetStream().Write(bytes, 0, 2);
                // The pause makes the two writes arrive as separate reads.
                Thread.Sleep(200);
                server.GetStream().Write(bytes, 2, 1);
            }
            // Leaving the using block has closed the server side, which the client reads as end of
            // stream.
            Assert.True(_messages.TryTake(out var first, 5000));
            Assert.True(_messages.TryTake(out var second, 5000));
            Assert.Equal(("a", "é"), (first, second));
            // Waits long enough to show that the close produced no third, empty message.
            Thread.Sleep(500);
            Assert.Empty(_messages);
            FenriroStartClient.Dispose();
            listener.Stop();
        }

        [Fact]
        public void After_Reconnect_only_one_loop_reads_the_new_connection()
        {
            var listener = ConnectToListener();
            using var first = listener.AcceptTcpClient();
            // Every message except "three" takes 500 ms to handle. "one" is still being handled
            // when Reconnect runs, and "three" arrives while "two" is being handled. A single
            // reader hands "three" over after "two", but a second loop reading the same connection
            // would pass "three" first and break the expected order.
            FenriroStartClient.ProcessMessage = message => { if (message != "three") Thread.Sleep(500); _messages.Add(message); };
            first.GetStream().Write(Encoding.UTF8.GetBytes("one"));
            Thread.Sleep(100);
            FenriroStartClient.Reconnect();
            using var second = listener.AcceptTcpClient();
            Thread.Sleep(600);
            second.GetStream().Write(Encoding.UTF8.GetBytes("two"));
            Thread.Sleep(100);
            second.GetStream().Write(Encoding.UTF8.GetBytes("three"));
            // Takes exactly three messages and gives up after five seconds.
            Assert.Equal(new[] { "one", "two", "three" }, _messages.GetConsumingEnumerable(new CancellationTokenSource(5000).Token).Take(3));
            FenriroStartClient.Dispose();
            listener.Stop();
        }
    }
}
