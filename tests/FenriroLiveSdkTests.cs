/*
 * Tests how FenriroLiveSdk picks devices and how it reads and writes FFConfig.xml. Cloud builds a
 * device source with two cameras, two microphones and two speakers, whose current microphone and
 * speaker are given by id. The config tests overwrite the file beside the test binaries and write
 * the shipped text back in finally. This matters because other tests, such as PushTests, read that
 * file and expect its original values.
 */
using System;
using System.IO;
using System.Linq;
using ManageLiteAV;
using Xunit;

namespace FenriRo.TeacherLive.LiveSdk.Tests
{
    public class FenriroLiveSdkTests
    {
        private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "FFConfig.xml");

        /// <summary>
        /// Passing an id that no listed device has tests the fallback.
        /// </summary>
        private static StandInTRTCCloud Cloud(string currentMic, string currentSpeaker)
        {
            return new StandInTRTCCloud(new[] { new TRTCDevice("Cam A", "cam-a"), new TRTCDevice("Cam B", "cam-b") },
                new[] { new TRTCDevice("Mic A", "mic-a"), new TRTCDevice("Mic B", "mic-b") },
                new[] { new TRTCDevice("Spk A", "spk-a"), new TRTCDevice("Spk B", "spk-b") }, currentMic, currentSpeaker);
        }

        [Fact]
        public void GetDevice_lists_all_and_prefers_the_current_mic_and_speaker_else_the_first()
        {
            // No current camera is reported, so cam-a, the first camera, is expected; the
            // microphone and speaker are expected to be the current ones, mic-b and spk-b.
            FenriroLiveSdk.GetDevice(Cloud("mic-b", "spk-b"));
            Assert.Equal(new[] { "Cam A", "Cam B" }, FenriroLiveSdk.CameraDeviceInfoList.Select(d => d.DeviceName));
            Assert.Equal(new[] { "mic-a", "mic-b" }, FenriroLiveSdk.MicPhoneDeviceInfoList.Select(d => d.DeviceId));
            Assert.Equal(new[] { "Spk A", "Spk B" }, FenriroLiveSdk.AudioDeviceInfoList.Select(d => d.DeviceName));
            Assert.Equal("cam-a", FenriroLiveSdk.VideoDevice.DeviceId);
            Assert.Equal("mic-b", FenriroLiveSdk.MicDevice.DeviceId);
            Assert.Equal("spk-b", FenriroLiveSdk.AudioDevice.DeviceId);
            Assert.True(FenriroLiveSdk.HasCamera && FenriroLiveSdk.HasMic);

            // Unknown current ids fall back to the first microphone and speaker, and the lists
            // still hold both.
            FenriroLiveSdk.GetDevice(Cloud("gone", "gone"));
            Assert.Equal(2, FenriroLiveSdk.MicPhoneDeviceInfoList.Count);
            Assert.Equal("mic-a", FenriroLiveSdk.MicDevice.DeviceId);
            Assert.Equal("spk-a", FenriroLiveSdk.AudioDevice.DeviceId);
        }

        [Fact]
        public void GetFfConfig_reads_the_shipped_file_the_first_match_and_defaults()
        {
            var shipped = File.ReadAllText(ConfigPath);
            try
            {
                var config = FenriroLiveSdk.GetFfConfig();
                // The values written in the shipped file.
                Assert.Equal(("30", "20", "FenriroStreamSignal", "1280x720", "0"),
                    (config.FrameRate, config.Rate, config.Push, config.Resolution, config.DisableNvenc));

                // With two push elements the first one wins, and missing elements take defaults
                // such as bitrate 1500 and rate 20.
                File.WriteAllText(ConfigPath, "<root><push>FFmpeg</push><push>FenriroStream</push><gop>5</gop></root>");
                config = FenriroLiveSdk.GetFfConfig();
                Assert.Equal(("FFmpeg", "5", "1500", "20"), (config.Push, config.Gop, config.BitRate, config.Rate));

                // With no file at all every value is a default, for example gop 60 and threads 0.
                File.Delete(ConfigPath);
                config = FenriroLiveSdk.GetFfConfig();
                Assert.Equal(("FenriroStreamSignal", "60", "0"), (config.Push, config.Gop, config.Threads));
            }
            finally
            {
                File.WriteAllText(ConfigPath, shipped);
            }
        }

        [Fact]
        public void SetFfConfig_rewrites_the_elements_the_file_has()
        {
            var shipped = File.ReadAllText(ConfigPath);
            try
            {
                var config = FenriroLiveSdk.GetFfConfig();
                config.BitRate = "2500";
                config.Resolution = "1920x1080";
                // The changed values are read back, and untouched ones such as the frame rate keep
                // the values the file already had.
                FenriroLiveSdk.SetFfConfig(config);
                config = FenriroLiveSdk.GetFfConfig();
                Assert.Equal(("2500", "1920x1080", "30"), (config.BitRate, config.Resolution, config.FrameRate));

                // A file holding only gop gets only that element rewritten and gains no others.
                // Whitespace is removed before comparing, so layout differences do not matter.
                File.WriteAllText(ConfigPath, "<root><gop>5</gop></root>");
                config.Gop = "90";
                FenriroLiveSdk.SetFfConfig(config);
                Assert.Equal("<root><gop>90</gop></root>", string.Concat(File.ReadAllText(ConfigPath).Where(c => !char.IsWhiteSpace(c))));
            }
            finally
            {
                File.WriteAllText(ConfigPath, shipped);
            }
        }
    }
}
