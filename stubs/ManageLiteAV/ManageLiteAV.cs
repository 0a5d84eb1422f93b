// Stand-in for the video SDK's native Windows wrapper ManageLiteAV, which no registry serves:
// only the members FenriRo.TeacherLive.LiveSdk calls. It lists the devices its creator gives it.
using System.Collections.Generic;
using System.Linq;

namespace ManageLiteAV
{
    /// <summary>
    /// Beauty styles: 怡人 光滑 自然.
    /// </summary>
    public enum TRTCBeautyStyle
    {
        Pleasant = 0,
        Smooth = 1,
        Natural = 2,
    }

    public class TRTCDevice
    {
        public string Name { get; }
        public string Pid { get; }

        public TRTCDevice(string name, string pid)
        {
            Name = name;
            Pid = pid;
        }

        public string getDevicePID()
        {
            return Pid;
        }
    }

    public class TRTCDeviceList
    {
        private readonly List<TRTCDevice> _devices;

        public TRTCDeviceList(IEnumerable<TRTCDevice> devices)
        {
            _devices = devices.ToList();
        }

        public uint getCount()
        {
            return (uint)_devices.Count;
        }

        public string getDeviceName(uint index)
        {
            return _devices[(int)index].Name;
        }

        public string getDevicePID(uint index)
        {
            return _devices[(int)index].Pid;
        }
    }

    public interface ITRTCCloud
    {
        TRTCDeviceList getCameraDevicesList();
        TRTCDeviceList getMicDevicesList();
        TRTCDeviceList getSpeakerDevicesList();
        TRTCDevice getCurrentMicDevice();
        TRTCDevice getCurrentSpeakerDevice();
    }

    /// <summary>
    /// Lists exactly the cameras, microphones and speakers it is given; the current microphone and
    /// speaker are the ones whose ids it is given.
    /// </summary>
    public class StandInTRTCCloud : ITRTCCloud
    {
        private readonly List<TRTCDevice> _cameras;
        private readonly List<TRTCDevice> _mics;
        private readonly List<TRTCDevice> _speakers;
        private readonly string _currentMicPid;
        private readonly string _currentSpeakerPid;

        public StandInTRTCCloud(IEnumerable<TRTCDevice> cameras, IEnumerable<TRTCDevice> mics,
            IEnumerable<TRTCDevice> speakers, string currentMicPid, string currentSpeakerPid)
        {
            _cameras = cameras.ToList();
            _mics = mics.ToList();
            _speakers = speakers.ToList();
            _currentMicPid = currentMicPid;
            _currentSpeakerPid = currentSpeakerPid;
        }

        public TRTCDeviceList getCameraDevicesList()
        {
            return new TRTCDeviceList(_cameras);
        }

        public TRTCDeviceList getMicDevicesList()
        {
            return new TRTCDeviceList(_mics);
        }

        public TRTCDeviceList getSpeakerDevicesList()
        {
            return new TRTCDeviceList(_speakers);
        }

        public TRTCDevice getCurrentMicDevice()
        {
            return new TRTCDevice(string.Empty, _currentMicPid);
        }

        public TRTCDevice getCurrentSpeakerDevice()
        {
            return new TRTCDevice(string.Empty, _currentSpeakerPid);
        }
    }
}
