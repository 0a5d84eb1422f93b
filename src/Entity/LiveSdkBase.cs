/*
 * Result code and message fields that the other SDK entities inherit.
 */
namespace FenriRo.TeacherLive.LiveSdk.Entity
{
    public class LiveSdkBase
    {
        public int result { get; set; }

        public string message { get; set; }
    }
}
