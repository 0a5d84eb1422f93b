// The library's start: runs each job once against the stand-ins in stubs/.
// Arguments: the RTMP address, then the names of the microphones.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Fenriro.Infrastructure.Common.Helper;
using FenriRo.TeacherLive.LiveSdk;
using FenriRo.TeacherLive.LiveSdk.Entity;
using ManageLiteAV;

// The first argument is the push address; every later argument names one microphone.
var url = args[0];
var mics = args.Skip(1).Select((name, i) => new TRTCDevice(name, "mic-" + i)).ToList();
// The last microphone named is reported as current (mic-1 in the example above), and with no
// microphone names the current id is null. The current speaker id matches the only speaker listed.
var cloud = new StandInTRTCCloud(new[] { new TRTCDevice("Camera", "camera-0") }, mics,
    new[] { new TRTCDevice("Speaker", "speaker-0") }, mics.LastOrDefault()?.Pid, "speaker-0");

// Fills the device lists and chosen devices that the lines below print, so it has to run first.
FenriroLiveSdk.GetDevice(cloud);
Console.WriteLine("cameras: " + string.Join(", ", FenriroLiveSdk.CameraDeviceInfoList.Select(d => d.DeviceName)));
Console.WriteLine("microphones: " + string.Join(", ", FenriroLiveSdk.MicPhoneDeviceInfoList.Select(d => d.DeviceName)));
Console.WriteLine("speakers: " + string.Join(", ", FenriroLiveSdk.AudioDeviceInfoList.Select(d => d.DeviceName)));
Console.WriteLine($"chosen: {FenriroLiveSdk.VideoDevice?.DeviceName}, {FenriroLiveSdk.MicDevice?.DeviceName}, " +
                  $"{FenriroLiveSdk.AudioDevice?.DeviceName}; camera {FenriroLiveSdk.HasCamera}, mic {FenriroLiveSdk.HasMic}");
FenriroLiveSdk.SetMicVoice(80);
FenriroLiveSdk.SetAudioVoice(60);
Console.WriteLine($"mic volume {FenriroLiveSdk.MicValue}, speaker volume {FenriroLiveSdk.AudioValue}, mic open {FenriroLiveSdk.IsOpenMic}");

var config = FenriroLiveSdk.GetFfConfig();
Console.WriteLine($"settings: push {config.Push}, framerate {config.FrameRate}, rate {config.Rate}, gop {config.Gop}, " +
                  $"bitrate {config.BitRate}, resolution {config.Resolution}");
// Writes the settings back unchanged.
FenriroLiveSdk.SetFfConfig(config);

FenriroStreamClient.SetLog = m => Console.WriteLine($"service: {m.Action} {m.Message}");
Console.WriteLine("helper service started: " + FenriroStreamClient.OpenStreamSignal());
FenriroStreamClient.Ip = "127.0.0.1";
// Up to 50 tries 100 ms apart, about five seconds, so the helper service has time to start
// listening. The loop stops at the first success, and the port is the one OpenStreamSignal left.
for (var i = 0; i < 50 && !FenriroStreamClient.Connect(); i++) Thread.Sleep(100);
Console.WriteLine("connected: " + FenriroStreamClient.IsConnected());

// A null device id is passed when no microphone was named.
FenriroLiveSdk.BeginPullMasterCapture(new PullVideoCaptureEntity { dev = FenriroLiveSdk.MicDevice?.DeviceId, url = url });
Thread.Sleep(1000);
// The first restart passes the address again and the second passes none; the sleeps give each step
// time to reach the service.
FenriroLiveSdk.ReStartPullMasterCapture(url);
Thread.Sleep(500);
FenriroLiveSdk.ReStartPullMasterCapture();
Thread.Sleep(1000);
FenriroLiveSdk.EndPullVideoCapture(true);
Thread.Sleep(500);
// Ends the helper service before its push log is read.
FenriroStreamClient.KillStreamSignal();
Console.WriteLine("push log: " + ReadLog("MasterStreamPush"));

// The bounds may come in either order, so ports 10001 to 11000 are scanned and the first free one
// is used; 0 means all were taken.
var port = NetHelper.GetAvailablePort(11000, 10001);
var start = Process.Start(Path.Combine(AppContext.BaseDirectory, "FenriroStart"), port.ToString());
FenriroStartClient.Ip = "127.0.0.1";
FenriroStartClient.Port = port;
FenriroStartClient.ProcessMessage = m => Console.WriteLine("FenriroStart: " + m);
for (var i = 0; i < 50 && !FenriroStartClient.Connect(); i++) Thread.Sleep(100);
Console.WriteLine("FenriroStart connected: " + FenriroStartClient.IsConnected());
FenriroStartClient.SendMsg("hello");
Thread.Sleep(500);
// The client is closed before the process it talks to is killed.
FenriroStartClient.Dispose();
start.Kill();

// Returns a line break and then the last five lines of Log/{name}.log, or "(none)" when the file
// does not exist.
static string ReadLog(string name)
{
    var path = Path.Combine(AppContext.BaseDirectory, "Log", name + ".log");
    return File.Exists(path) ? Environment.NewLine + string.Join(Environment.NewLine, File.ReadLines(path).TakeLast(5)) : "(none)";
}
