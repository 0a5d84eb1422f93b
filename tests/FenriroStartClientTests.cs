using System.Collections.Concurrent;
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

            FenriroStartClient.Reconnect();
            using var second = listener.AcceptTcpClient();
            FenriroStartClient.SendMsg("again");
            Assert.Equal("again", Encoding.UTF8.GetString(buffer, 0, second.GetStream().Read(buffer)));

            FenriroStartClient.Dispose();
            Assert.False(FenriroStartClient.IsConnected());
            listener.Stop();
        }

        [Fact]
        public void When_the_service_closes_the_loop_ends_without_an_empty_message()
        {
            var listener = ConnectToListener();
            using (var server = listener.AcceptTcpClient())
            {
                server.GetStream().Write(Encoding.UTF8.GetBytes("ab"));
            }
            Assert.True(_messages.TryTake(out var message, 5000));
            Assert.Equal("ab", message);
            Thread.Sleep(500);
            Assert.Empty(_messages);
            FenriroStartClient.Dispose();
            listener.Stop();
        }
    }
}
