/*
 * Appends log lines to text files in a Log folder beside the program, one file per LogType or per
 * explicit log name.
 */
using System;
using System.IO;

namespace Fenriro.Infrastructure.Common
{
    public enum LogType
    {
        FFmpeg,
        MasterStreamPush,
        FenriroStart,
        WriteToFile,
        Log4NetFile,
    }

    public static class Utils
    {
        private static readonly object LogLock = new object();

        public static void WriteLog(Exception ex)
        {
            // Writes to Log4NetFile.log.
            WriteLog(ex, LogType.Log4NetFile, null);
        }

        /// <summary>
        /// Appends one line to Log/{logName or logType}.log beside the program.
        /// </summary>
        public static void WriteLog(Exception ex, LogType logType, string logName = null)
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            var path = Path.Combine(folder, (string.IsNullOrEmpty(logName) ? logType.ToString() : logName) + ".log");
            // The lock keeps appends from different threads in this process apart, such as the
            // output and error handlers of one pushed process.
            lock (LogLock)
            {
                Directory.CreateDirectory(folder);
                // Only the exception's message is written, after a timestamp with milliseconds and
                // the type in brackets.
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logType}] {ex.Message}{Environment.NewLine}");
            }
        }
    }
}
