/*
 * Data shapes for device lists: a result entity with device strings and a type, a name and id
 * pair, and video or mic kinds.
 */
using System;

namespace FenriRo.TeacherLive.LiveSdk.Entity
{
    [Serializable]
    public class DeviceEntity : LiveSdkBase
    {
        public string[] dev { get; set; }
        public int type { get; set; }
    }

    public class DeviceInfo
    {
        public string DeviceName { get; set; }
        public string DeviceId { get; set; }
    }

    public enum DeviceType
    {
        Video=0,
        Mic=1,
    }
}
