/*
 * Drives the three push modes that the config's Push value selects. FenriroStreamSignal sends the
 * settings as frames over the helper service connection, FenriroStream starts the capture program,
 * and FFmpeg runs a shell command line. Each mode's results are checked through frames, running
 * processes or log lines. xUnit creates a new instance for each test and calls Dispose after it,
 * so every test ends with FenriroStreamSignal chosen again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FenriRo.TeacherLive.LiveSdk.Entity;
using ManageLiteAV;
using Xunit;

namespace FenriRo.TeacherLive.LiveSdk.Tests
{
    public class PushTests : IDisposable
    {
        /// <summary>
        /// These frames follow the first four and come from the shipped config values.
        /// </summary>
        private static readonly string[] Settings =
        {
            "audio_delay=0", "bitrate=1500", "set_resolution=1280x720", "disable_qsv=0", "disable_nvenc=0", "start_push=start_push"
        };

        /// <summary>
        /// Reads the config, changes only Push and writes it back, so the other settings stay as
        /// they are.
        /// </summary>
        private static void UsePush(string push)
        {
            var config = FenriroLiveSdk.GetFfConfig();
            config.Push = push;
            FenriroLiveSdk.SetFfConfig(config);
        }

        public void Dispose()
        {
            UsePush("FenriroStreamSignal");
        }

        /// <summary>
        /// Polls for up to 100 × 100 ms = 10 s for the last log line containing text, then throws
        /// TimeoutException.
        /// </summary>
        private static string WaitForLog(string name, string text)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Log", name + ".log");
            for (var i = 0; i < 100; i++)
            {
                var line = File.Exists(path) ? File.ReadLines(path).LastOrDefault(l => l.Contains(text)) : null;
                if (line != null) return line;
                Thread.Sleep(100);
            }
            throw new TimeoutException(text + " not in " + path);
        }

        private static string[] Expected(string mic, string url, string silence)
        {
            // Eleven frames in all: four for the window, microphone, frame rate and address, the
            // six Settings, and silence_mic.
            return new[] { "set_window_name=BackWhiteBoardWindow", "set_mic_name=" + mic, "set_frame_rate=20", "set_rtmp_url=" + url }
                .Concat(Settings).Append("silence_mic=" + silence).ToArray();
        }

        [Fact]
        public void Signal_push_sends_the_settings_then_start_push_and_the_mute_state_restarts_and_stops()
        {
            UsePush("FenriroStreamSignal");
            using var service = new FakeStreamService();
            service.ConnectClient();
            service.Next();
            FenriroLiveSdk.GetDevice(new StandInTRTCCloud(new TRTCDevice[0], new[] { new TRTCDevice("Mic", "mic-0") },
                new TRTCDevice[0], "mic-0", null));
            // The microphone starts closed, so silence_mic is expected to be 1. It is reopened in
            // finally so that a failed assertion does not leave it closed for later steps.
            FenriroLiveSdk.IsOpenMic = false;
            try
            {
                // The dev given in the entity is expected as the microphone name.
                FenriroLiveSdk.BeginPullMasterCapture(new PullVideoCaptureEntity { dev = "dev-1", url = "rtmp://127.0.0.1/live/a" });
                Assert.Equal(Expected("dev-1", "rtmp://127.0.0.1/live/a", "1"), service.NextMany(11));
            }
            finally
            {
                FenriroLiveSdk.IsOpenMic = true;
            }

            // A restart with no entity is expected to use the chosen microphone mic-0, with
            // silence_mic 0 because the microphone is open.
            FenriroLiveSdk.ReStartPullMasterCapture();
            Assert.Equal(Expected("mic-0", "rtmp://127.0.0.1/live/a", "0"), service.NextMany(11));
            FenriroLiveSdk.ReStartPullMasterCapture("rtmp://127.0.0.1/live/b");
            Assert.Equal(Expected("mic-0", "rtmp://127.0.0.1/live/b", "0"), service.NextMany(11));
            FenriroLiveSdk.ReStartPullMasterCapture();
            // With no address given, the last one, .../b, is expected again; index 3 holds
            // set_rtmp_url.
            Assert.Equal("set_rtmp_url=rtmp://127.0.0.1/live/b", service.NextMany(11)[3]);

            FenriroLiveSdk.EndPullVideoCapture(false);
            Assert.Equal("stop_push=stop_push", service.NextMany(1)[0]);
            // Every start, restart and stop is expected to use the one connection made above.
            Assert.Equal(1, service.Connections);
        }

        [Fact]
        public void FenriroStream_push_starts_the_capture_program_and_the_stop_ends_it()
        {
            UsePush("FenriroStream");
            // The double quotes inside dev are expected to be missing from the argument the
            // capture program receives, as the log line below shows.
            FenriroLiveSdk.BeginPullMasterCapture(new PullVideoCaptureEntity { dev = "mic-\"0\"", url = "rtmp://127.0.0.1/live/c" });
            WaitForLog("MasterStreamPush", "FenriroStreamForCapture BackWhiteBoardWindow | rtmp://127.0.0.1/live/c | mic-0");
            // Exactly one capture process should be running.
            var capture = Process.GetProcessesByName("FenriroStreamForCapture").Single();

            FenriroLiveSdk.EndPullVideoCapture(true);
            Assert.True(capture.WaitForExit(5000));
        }

        [Fact]
        public void FFmpeg_push_runs_the_command_line_and_logs_what_it_prints()
        {
            UsePush("FFmpeg");
            FenriroLiveSdk.BeginPullMasterCapture(new PullVideoCaptureEntity { dev = "mic-0", url = "rtmp://127.0.0.1/live/d" });
            // ffmpeg reads the arguments: dshow is a Windows-only input format.
            WaitForLog("MasterStreamPush", "Unknown input format: 'dshow'");
            FenriroLiveSdk.EndPullVideoCapture(true);
            // Stopping is expected to have cancelled the token source that the FFmpeg process was
            // registered on.
            Assert.True(FenriroLiveSdk.MasterFFmpegHelper.FFmpegTokenSource.IsCancellationRequested);
        }
    }
}
