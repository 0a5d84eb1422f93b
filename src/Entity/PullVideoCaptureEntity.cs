namespace FenriRo.TeacherLive.LiveSdk.Entity
{
    /// <summary>
    /// Capture settings; the output size wid by hei can differ from the source size srcWid by
    /// srcHei.
    /// </summary>
    public class PullVideoCaptureEntity : LiveSdkBase
    {
        /// <summary>
        /// Device name or id, in the same form as the strings in DeviceEntity.dev.
        /// </summary>
        public string dev { get; set; }
        /// <summary>
        /// Handle returned for this capture, kept as a string.
        /// </summary>
        public string handle { get; set; }

        /// <summary>
        /// 输出视频高
        /// </summary>
        public int hei { get; set; }

        /// <summary>
        /// 输出视频宽
        /// </summary>
        public int wid { get; set; }

        /// <summary>
        /// 源视频高
        /// </summary>
        public int srcHei { get; set; }

        /// <summary>
        /// 源视频宽
        /// </summary>
        public int srcWid { get; set; }

        /// <summary>
        /// 推流地址
        /// </summary>
        public string url { get; set; }
    }
}
