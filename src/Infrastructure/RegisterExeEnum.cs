namespace Fenriro.Infrastructure.Common.Enumer
{
    /// <summary>
    /// The programs FFmpegHelper.PushRtmp can start.
    /// </summary>
    public enum RegisterExeEnum
    {
        FFmpeg,
        FenriroStreamForCapture,
        RealStream,
    }
}
