/*
 * Result entity that adds a device string and a handle to LiveSdkBase's fields.
 */
using System;

namespace FenriRo.TeacherLive.LiveSdk.Entity
{
    [Serializable]
    public class VideoEntity : LiveSdkBase
    {
        public string dev { get; set; }
        public string handle { get; set; }
    }
}
