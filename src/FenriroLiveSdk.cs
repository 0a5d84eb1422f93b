/*
 * Enumerates camera, microphone and speaker devices from an ITRTCCloud instance and picks one
 * device of each kind, keeps microphone and speaker volume values, reads and writes encoder
 * settings in FFConfig.xml next to the executable, and starts or stops pushing the captured
 * "BackWhiteBoardWindow" to an RTMP URL. The Push setting from GetFfConfig chooses the route: a
 * local process run through MasterFFmpegHelper, or command messages sent through
 * FenriroStreamClient. GetDevice must run before the parameterless ReStartPullMasterCapture, which
 * reads MicDevice.DeviceId, and that restart also reuses the URL kept in _rtmpUrl by an earlier
 * push.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using ManageLiteAV;
using Fenriro.Infrastructure.Common;
using Fenriro.Infrastructure.Common.Enumer;
using Fenriro.Infrastructure.Common.Helper;
using FenriRo.TeacherLive.LiveSdk.Entity;

namespace FenriRo.TeacherLive.LiveSdk
{
    public static class FenriroLiveSdk
    {
        /// <summary>
        /// Set by GetDevice to the first camera in the list; it is not reset when a later scan
        /// finds no camera.
        /// </summary>
        public static DeviceInfo VideoDevice { get; set; }
        public static DeviceInfo MicDevice { get; set; }
        public static DeviceInfo AudioDevice { get; set; }
        public static bool HasCamera { get; set; }
        public static bool HasMic { get; set; }

        /// <summary>
        /// Device lists shared by the whole process; GetDevice clears and refills them on each
        /// call, so earlier contents never survive a rescan.
        /// </summary>
        public static List<DeviceInfo> CameraDeviceInfoList = new List<DeviceInfo>();
        public static List<DeviceInfo> MicPhoneDeviceInfoList = new List<DeviceInfo>();
        public static List<DeviceInfo> AudioDeviceInfoList = new List<DeviceInfo>();

        /// <summary>
        /// A null cloud returns at once and leaves lists and selections as they were; otherwise
        /// each list is rebuilt from the SDK's name and PID at indexes 0 through getCount() - 1.
        /// </summary>
        public static void GetDevice(ITRTCCloud mTrtcCloud)
        {
            if (mTrtcCloud == null)
            {
                return;
            }
            CameraDeviceInfoList.Clear();
            MicPhoneDeviceInfoList.Clear();
            AudioDeviceInfoList.Clear();
            var cameraList = mTrtcCloud.getCameraDevicesList();
            var micList = mTrtcCloud.getMicDevicesList();
            var speakerList = mTrtcCloud.getSpeakerDevicesList();

            // The index is uint to match the SDK collection's accessors; a count of zero skips the
            // loop and leaves the list empty.
            for (uint i = 0; i < cameraList.getCount(); i++)
            {
                var deviceInfo = new DeviceInfo
                {
                    DeviceName = cameraList.getDeviceName(i),
                    DeviceId = cameraList.getDevicePID(i)
                };
                CameraDeviceInfoList.Add(deviceInfo);
            }

            for (uint i = 0; i < micList.getCount(); i++)
            {
                var deviceInfo = new DeviceInfo
                {
                    DeviceName = micList.getDeviceName(i),
                    DeviceId = micList.getDevicePID(i)
                };
                MicPhoneDeviceInfoList.Add(deviceInfo);
            }

            for (uint i = 0; i < speakerList.getCount(); i++)
            {
                var deviceInfo = new DeviceInfo
                {
                    DeviceName = speakerList.getDeviceName(i),
                    DeviceId = speakerList.getDevicePID(i)
                };
                AudioDeviceInfoList.Add(deviceInfo);
            }

            // The camera is always the first listed device and does not follow the SDK's current
            // camera, unlike the microphone and speaker below.
            if (CameraDeviceInfoList.Any())
            {
                VideoDevice = CameraDeviceInfoList[0];
            }
            HasCamera = VideoDevice != null;

            if (MicPhoneDeviceInfoList.Any())
            {
                // Matches each DeviceId against the PID of the SDK's current microphone; with list
                // [A, B] and current B the result is B, and with a current device C that is not
                // listed, the fallback below picks A.
                MicDevice = MicPhoneDeviceInfoList.FirstOrDefault(d => d.DeviceId == mTrtcCloud.getCurrentMicDevice().getDevicePID());
                MicDevice = MicDevice ?? MicPhoneDeviceInfoList[0];
            }
            // HasMic is computed after the selection, so a non-empty list always yields true.
            HasMic = MicDevice != null;

            if (AudioDeviceInfoList.Any())
            {
                // Same current-device match and first-entry fallback as the microphone; speakers
                // have no availability flag.
                AudioDevice = AudioDeviceInfoList.FirstOrDefault(d => d.DeviceId == mTrtcCloud.getCurrentSpeakerDevice().getDevicePID());
                AudioDevice = AudioDevice ?? AudioDeviceInfoList[0];
            }
        }

        /// <summary>
        /// These setters only store values; nothing in this class applies MicValue or AudioValue to
        /// a device, and no range is enforced.
        /// </summary>
        public static int MicValue { get; set; } = 90;
        /// <summary>
        /// Read on every push start: true sends silence_mic "0", false sends "1".
        /// </summary>
        public static bool IsOpenMic { get; set; } = true;
        public static int AudioValue { get; set; } = 100;

        public static void SetMicVoice(int voice)
        {
            MicValue = voice;
        }

        public static void SetAudioVoice(int voice)
        {
            AudioValue = voice;
        }

        /// <summary>
        /// Last push URL, stored by the signal path of BeginPullMasterCapture and by the URL
        /// overload of the restart; the parameterless restart sends it as is, so it is null until
        /// one of those has run.
        /// </summary>
        private static string _rtmpUrl;
        /// <summary>
        /// Starts from fixed defaults and replaces each field with the inner text of the first
        /// matching element; a missing element keeps its default. For a file holding only
        /// &lt;root&gt;&lt;bitrate&gt;2500&lt;/bitrate&gt;&lt;/root&gt;, BitRate becomes "2500" and
        /// every other field keeps its default. A malformed file makes Load throw, and nothing here
        /// catches it.
        /// </summary>
        public static FfConfig GetFfConfig()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            var path = root + "FFConfig.xml";
            var config = new FfConfig
            {
                Rate = "20",
                Gop = "60",
                FrameRate = "30",
                Threads = "0",
                Push = "FenriroStreamSignal",
                AudioDelay = "0",
                BitRate = "1500",
                Resolution = "1280x720",
                DisableQsv = "0",
                DisableNvenc = "0",
            };

            // A missing file means pure defaults. Push then defaults to FenriroStreamSignal, the
            // helper-service path.
            if (File.Exists(path))
            {
                var doc = new XmlDocument();
                doc.Load(path);
                // The path is relative to the document node, so only children of a document
                // element named root are read.
                var nodeList = doc.SelectNodes("root/framerate");
                if (nodeList != null && nodeList.Count > 0)
                {
                    config.FrameRate = nodeList[0].InnerText;
                }
                nodeList = doc.SelectNodes("root/rate");
                if (nodeList != null && nodeList.Count > 0)
                {
                    config.Rate = nodeList[0].InnerText;
                }
                nodeList = doc.SelectNodes("root/threads");
                if (nodeList != null && nodeList.Count > 0)
                {
                    config.Threads = nodeList[0].InnerText;
                }
                nodeList = doc.SelectNodes("root/gop");
                if (nodeList != null && nodeList.Count > 0)
                {
                    config.Gop = nodeList[0].InnerText;
                }
                nodeList = doc.SelectNodes("root/push");
                if (nodeList != null && nodeList.Count > 0)
                {
                    config.Push = nodeList[0].InnerText;
                }
                nodeList = doc.SelectNodes("root/audio_delay");
                if (nodeList != null && nodeList.Count > 0)
                {
                    config.AudioDelay = nodeList[0].InnerText;
                }
                nodeList = doc.SelectNodes("root/bitrate");
                if (nodeList != null && nodeList.Count > 0)
                {
                    config.BitRate = nodeList[0].InnerText;
                }
                nodeList = doc.SelectNodes("root/resolution");
                if (nodeList != null && nodeList.Count > 0)
                {
                    config.Resolution = nodeList[0].InnerText;
                }
                nodeList = doc.SelectNodes("root/disableQsv");
                if (nodeList != null && nodeList.Count > 0)
                {
                    config.DisableQsv = nodeList[0].InnerText;
                }
                nodeList = doc.SelectNodes("root/disableNvenc");
                if (nodeList != null && nodeList.Count > 0)
                {
                    config.DisableNvenc = nodeList[0].InnerText;
                }
            }
            return config;
        }

        /// <summary>
        /// Only overwrites elements that already exist and then saves; without the file nothing is
        /// written, and absent elements are not created, so those settings return their defaults on
        /// the next GetFfConfig.
        /// </summary>
        public static void SetFfConfig(FfConfig ffConfig)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            var path = root + "FFConfig.xml";
            if (File.Exists(path))
            {
                var doc = new XmlDocument();
                doc.Load(path);
                var nodeList = doc.SelectNodes("root/framerate");
                if (nodeList != null && nodeList.Count > 0)
                {
                    nodeList[0].InnerText = ffConfig.FrameRate;
                }
                nodeList = doc.SelectNodes("root/rate");
                if (nodeList != null && nodeList.Count > 0)
                {
                    nodeList[0].InnerText = ffConfig.Rate;
                }
                nodeList = doc.SelectNodes("root/threads");
                if (nodeList != null && nodeList.Count > 0)
                {
                    nodeList[0].InnerText = ffConfig.Threads;
                }
                nodeList = doc.SelectNodes("root/gop");
                if (nodeList != null && nodeList.Count > 0)
                {
                    nodeList[0].InnerText = ffConfig.Gop;
                }
                nodeList = doc.SelectNodes("root/push");
                if (nodeList != null && nodeList.Count > 0)
                {
                    nodeList[0].InnerText = ffConfig.Push;
                }
                nodeList = doc.SelectNodes("root/audio_delay");
                if (nodeList != null && nodeList.Count > 0)
                {
                    nodeList[0].InnerText = ffConfig.AudioDelay;
                }
                nodeList = doc.SelectNodes("root/bitrate");
                if (nodeList != null && nodeList.Count > 0)
                {
                    nodeList[0].InnerText = ffConfig.BitRate;
                }
                nodeList = doc.SelectNodes("root/resolution");
                if (nodeList != null && nodeList.Count > 0)
                {
                    nodeList[0].InnerText = ffConfig.Resolution;
                }
                nodeList = doc.SelectNodes("root/disableQsv");
                if (nodeList != null && nodeList.Count > 0)
                {
                    nodeList[0].InnerText = ffConfig.DisableQsv;
                }
                nodeList = doc.SelectNodes("root/disableNvenc");
                if (nodeList != null && nodeList.Count > 0)
                {
                    nodeList[0].InnerText = ffConfig.DisableNvenc;
                }
                doc.Save(path);
            }
        }

        /// <summary>
        /// Shared runner for local push processes; its FFmpegTokenSource is replaced for each local
        /// push and cancelled by EndPullVideoCapture.
        /// </summary>
        public static FFmpegHelper MasterFFmpegHelper { get; set; } = new FFmpegHelper();
        /// <summary>
        /// Reconnects first so the messages go over a fresh connection, then sends the settings
        /// before start_push and the mute state after it. The frame-rate message carries
        /// config.Rate, while FrameRate is used only in the FFmpeg arguments.
        /// </summary>
        public static void ReStartPullMasterCapture()
        {
            FenriroStreamClient.Reconnect();
            var config = GetFfConfig();
            FenriroStreamClient.SendMsg("set_window_name", "BackWhiteBoardWindow");
            FenriroStreamClient.SendMsg("set_mic_name", MicDevice.DeviceId);
            FenriroStreamClient.SendMsg("set_frame_rate", config.Rate);
            FenriroStreamClient.SendMsg("set_rtmp_url", _rtmpUrl);
            FenriroStreamClient.SendMsg("audio_delay", config.AudioDelay);
            FenriroStreamClient.SendMsg("bitrate", config.BitRate);
            FenriroStreamClient.SendMsg("set_resolution", config.Resolution);
            FenriroStreamClient.SendMsg("disable_qsv", config.DisableQsv);
            FenriroStreamClient.SendMsg("disable_nvenc", config.DisableNvenc);
            FenriroStreamClient.SendMsg("start_push", "start_push");
            FenriroStreamClient.SendMsg("silence_mic", IsOpenMic ? "0" : "1");
        }

        /// <summary>
        /// Same sequence as the parameterless overload, using the given URL; the URL is stored only
        /// after sending, so a later parameterless restart pushes to it again.
        /// </summary>
        public static void ReStartPullMasterCapture(string url)
        {
            FenriroStreamClient.Reconnect();
            var config = GetFfConfig();
            FenriroStreamClient.SendMsg("set_window_name", "BackWhiteBoardWindow");
            FenriroStreamClient.SendMsg("set_mic_name", MicDevice.DeviceId);
            FenriroStreamClient.SendMsg("set_frame_rate", config.Rate);
            FenriroStreamClient.SendMsg("set_rtmp_url", url);
            FenriroStreamClient.SendMsg("audio_delay", config.AudioDelay);
            FenriroStreamClient.SendMsg("bitrate", config.BitRate);
            FenriroStreamClient.SendMsg("set_resolution", config.Resolution);
            FenriroStreamClient.SendMsg("disable_qsv", config.DisableQsv);
            FenriroStreamClient.SendMsg("disable_nvenc", config.DisableNvenc);
            FenriroStreamClient.SendMsg("start_push", "start_push");
            FenriroStreamClient.SendMsg("silence_mic", IsOpenMic ? "0" : "1");
            _rtmpUrl = url;
        }

        /// <summary>
        /// Strips double quotes so a value can be wrapped in quotes inside an argument string, so
        /// Mic "A" becomes Mic A; null stays null.
        /// </summary>
        private static string RemoveQuotes(string value)
        {
            return value?.Replace("\"", string.Empty);
        }

        /// <summary>
        /// Does nothing when no capture device is given. The Push setting chooses a local process:
        /// FFmpeg, or FenriroStream with a window, URL and device argument list. The default value
        /// instead sends the configuration to the helper service over the existing connection
        /// without reconnecting.
        /// </summary>
        public static void BeginPullMasterCapture(PullVideoCaptureEntity query)
        {
            var arguments = string.Empty;
            var config = GetFfConfig();

            // A null or empty device name starts nothing on any path.
            if (!string.IsNullOrEmpty(query.dev))
            {
                // An unknown Push value matches no case and leaves arguments empty. That empty
                // string is still passed to PushRtmp, with the FenriroStreamForCapture exe.
                if (config.Push != "FenriroStreamSignal")
                {
                    switch (config.Push)
                    {
                        case "FFmpeg":
                            // Mixes the virtual audio capturer with the chosen dshow microphone,
                            // grabs the window by title with gdigrab, and encodes H.264 and AAC
                            // into FLV. Empty Threads, Gop or Rate drop their options; with
                            // defaults "0", "60" and "20" they add -threads 0, -g 60 and -r 20.
                            arguments = " ffmpeg -re " + (string.IsNullOrEmpty(config.Threads) ? "" : "-threads " + config.Threads) +
                                      " -rtbufsize 702000k -f dshow -i audio=\"virtual-audio-capturer\" -f dshow -i audio=\"" +
                                      RemoveQuotes(query.dev) +
                                      "\" -filter_complex amix=inputs=2:duration=first:dropout_transition=2  -f gdigrab -draw_mouse 0 -framerate " +
                                      config.FrameRate +
                                      " -i title=\"BackWhiteBoardWindow\" -c:v h264 -pix_fmt yuv420p " +
                                      (string.IsNullOrEmpty(config.Gop) ? "" : "-g " + config.Gop) + " " +
                                      (string.IsNullOrEmpty(config.Rate) ? "" : "-r " + config.Rate) +
                                      " -tune:v zerolatency -acodec aac -ar 44100 -ac 2 -f flv \"" +
                                      RemoveQuotes(query.url) + "\"";
                            break;                      
                        case "FenriroStream":
                            // Positional arguments: window title, URL, then the quoted device, as
                            // in BackWhiteBoardWindow <url> "Mic (USB)".
                            arguments = " BackWhiteBoardWindow " + RemoveQuotes(query.url) + " \"" + RemoveQuotes(query.dev) + "\"";
                            break;
                    }
                    
                    // The log helper takes an Exception, so it wraps the message as one.
                    Utils.WriteLog(new Exception("FFmpeg PushRtmp " + query.url + " " + arguments), LogType.FFmpeg);

                    // A new token source is assigned before the process starts, so
                    // EndPullVideoCapture cancels the one that belongs to this push.
                    MasterFFmpegHelper.FFmpegTokenSource = new System.Threading.CancellationTokenSource();
                    // Only "FFmpeg" selects the FFmpeg executable; "FenriroStream" and any other
                    // value run FenriroStreamForCapture.
                    MasterFFmpegHelper.PushRtmp(arguments, LogType.MasterStreamPush,
                        config.Push == "FFmpeg" ? RegisterExeEnum.FFmpeg : RegisterExeEnum.FenriroStreamForCapture);
                }
                else
                {
                    // Uses query.dev directly as the microphone name rather than MicDevice, and
                    // keeps the URL for later parameterless restarts.
                    _rtmpUrl = query.url;
                    FenriroStreamClient.SendMsg("set_window_name", "BackWhiteBoardWindow");
                    FenriroStreamClient.SendMsg("set_mic_name", query.dev);
                    FenriroStreamClient.SendMsg("set_frame_rate", config.Rate);
                    FenriroStreamClient.SendMsg("set_rtmp_url", query.url);
                    FenriroStreamClient.SendMsg("audio_delay", config.AudioDelay);
                    FenriroStreamClient.SendMsg("bitrate", config.BitRate);
                    FenriroStreamClient.SendMsg("set_resolution", config.Resolution);
                    FenriroStreamClient.SendMsg("disable_qsv", config.DisableQsv);
                    FenriroStreamClient.SendMsg("disable_nvenc", config.DisableNvenc);
                    FenriroStreamClient.SendMsg("start_push", "start_push");
                    FenriroStreamClient.SendMsg("silence_mic", IsOpenMic ? "0" : "1");
                }                
            }
        }

        /// <summary>
        /// Reads the configuration again to choose the branch, so the Push value must still match
        /// the one used when the push started.
        /// </summary>
        public static void EndPullVideoCapture(bool isKill)
        {
            Utils.WriteLog(new Exception("FFmpeg End Push"), LogType.FFmpeg);

            var config = GetFfConfig();

            if (config.Push != "FenriroStreamSignal")
            {
                // Cancels and disposes only when the source has not been cancelled yet.
                if (!MasterFFmpegHelper.FFmpegTokenSource.IsCancellationRequested)
                {
                    MasterFFmpegHelper.FFmpegTokenSource.Cancel();
                    MasterFFmpegHelper.FFmpegTokenSource.Dispose(); 
                }
            }
            else
            {
                // Stops the helper service's push; isKill also cancels the token source of the
                // last local push.
                FenriroStreamClient.SendMsg("stop_push", "stop_push");

                if (isKill)
                {
                    if (!MasterFFmpegHelper.FFmpegTokenSource.IsCancellationRequested)
                    {
                        MasterFFmpegHelper.FFmpegTokenSource.Cancel();
                        MasterFFmpegHelper.FFmpegTokenSource.Dispose();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Every setting is kept as the raw string read from XML or defaulted, with no parsing or
    /// validation.
    /// </summary>
    public class FfConfig
    {
        public string Rate { get; set; }

        public string Gop { get; set; }

        public string FrameRate { get; set; }

        public string Threads { get; set; }
        /// <summary>
        /// Recognised values are "FenriroStreamSignal" (the default), "FFmpeg" and "FenriroStream".
        /// </summary>
        public string Push { get; set; }

        public string AudioDelay { get; set; }

        public string BitRate { get; set; }

        public string Resolution { get; set; }

        public string DisableQsv { get; set; }

        public string DisableNvenc { get; set; }
    }
}
