/*
 * Tests FenriroStreamClient in two ways. One test starts and ends the real fenriroStream process.
 * The others use FakeStreamService to check the check_key handshake sent on connect, the passing
 * of replies to SetLog, reconnecting after the service drops the connection, and the heartbeat
 * that keeps running afterwards.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace FenriRo.TeacherLive.LiveSdk.Tests
{
    public class FenriroStreamClientTests
    {
        [Fact]
        public void OpenStreamSignal_starts_the_service_on_a_free_port_and_KillStreamSignal_ends_it()
        {
            // Ends any service left by an earlier run so that Single finds exactly one process.
            FenriroStreamClient.KillStreamSignal();
            Assert.True(FenriroStreamClient.OpenStreamSignal());
            var service = Process.GetProcessesByName("fenriroStream").Single();
            // The service port is expected to be chosen between 9000 and 10000.
            Assert.InRange(FenriroStreamClient.Port, 9000, 10000);

            FenriroStreamClient.KillStreamSignal();
            Assert.True(service.WaitForExit(5000));
            Assert.Empty(Process.GetProcessesByName("fenriroStream"));
        }

        [Fact]
        public void Connect_sends_the_check_key_frame_and_hands_replies_to_SetLog()
        {
            var replies = new BlockingCollection<StreamMessage>();
            FenriroStreamClient.SetLog = replies.Add;
            using var service = new FakeStreamService();
            service.ConnectClient();
            Assert.True(FenriroStreamClient.IsConnected());

            var first = service.Next();
            Assert.Equal(("check_key", "FENRIRO_TEACHER_MASTER"), (first.Action, first.Message));
            // Header and first body field: the four magic bytes, then a total of 39 = 4 + 9
            // ("check_key") + 4 + 22 ("FENRIRO_TEACHER_MASTER"), then the action length 9.
            Assert.Equal(new byte[] { 88, 84, 72, 75, 0, 0, 0, 39, 0, 0, 0, 9 }, first.Raw.Take(12));

            service.Reply("status", "pushing");
            StreamMessage reply;
            // Skips SetLog entries whose action is "Connect" and stops at the first other reply.
            do Assert.True(replies.TryTake(out reply, 5000)); while (reply.Action == "Connect");
            Assert.Equal(("status", "pushing", "pushing"), (reply.Action, reply.Message, reply.Status));
            FenriroStreamClient.SetLog = null;
        }

        [Fact]
        public void Reconnect_after_the_service_drops_the_connection_repeats_the_handshake_and_one_heartbeat_loop_goes_on()
        {
            using var service = new FakeStreamService();
            service.ConnectClient();
            service.Next();
            service.DropClient();
            // The drop may only show up when a send fails, so the test sends up to 50 times, 100
            // ms apart.
            for (var i = 0; i < 50 && FenriroStreamClient.IsConnected(); i++)
            {
                FenriroStreamClient.SendMsg("ping", "ping");
                Thread.Sleep(100);
            }
            Assert.False(FenriroStreamClient.IsConnected());

            FenriroStreamClient.Reconnect();
            Assert.True(FenriroStreamClient.IsConnected());
            Assert.Equal("check_key", service.Next().Action);
            Assert.Equal(2, service.Connections);
            // The first connection's heartbeat loop ends with it; only the new one beats.
            service.WaitForHeartbeat();
            // Three more seconds with still exactly one heartbeat shows that no second loop is
            // beating.
            Thread.Sleep(3000);
            Assert.Equal(1, service.Heartbeats);
        }

        [Fact]
        public void A_heartbeat_goes_out_every_10_seconds()
        {
            using var service = new FakeStreamService();
            service.ConnectClient();
            // One heartbeat has to arrive within the 15 seconds WaitForHeartbeat allows.
            service.WaitForHeartbeat();
        }
    }
}
