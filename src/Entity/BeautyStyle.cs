using ManageLiteAV;

namespace FenriRo.TeacherLive.LiveSdk.Entity
{
    /// <summary>
    /// Pairs an SDK beauty style value with the name shown for it.
    /// </summary>
    public class BeautyStyle
    {
        /// <summary>
        /// 美颜风格
        /// </summary>
        public TRTCBeautyStyle TBeautyStyle { get; set; }

        /// <summary>
        /// 怡人 光滑 自然
        /// </summary>
        public string Name { get; set; }
    }
}
