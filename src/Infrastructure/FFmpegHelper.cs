/*
 * Starts an external push program as a child process, writes each line it prints to a log file,
 * and ties its lifetime to a shared cancellation token. PushRtmp picks the program from
 * RegisterExeEnum: FFmpeg runs the argument string as one shell command line, and the other two
 * values start a program beside the application with those arguments. Each started process
 * registers a kill on the current FFmpegTokenSource token, so one Cancel ends every process
 * started under that source. Failures to start or to kill are logged under logType, not thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Fenriro.Infrastructure.Common.Enumer;

namespace Fenriro.Infrastructure.Common.Helper
{
    /// <summary>
    /// Starts the pushing programs and ends them when FFmpegTokenSource is cancelled.
    /// </summary>
    public class FFmpegHelper
    {
        /// <summary>
        /// Once cancelled, a source stays cancelled, and Register on a cancelled token runs its
        /// callback at once, so a process started then is killed straight away unless a new source
        /// is set first.
        /// </summary>
        public CancellationTokenSource FFmpegTokenSource { get; set; } = new CancellationTokenSource();

        /// <summary>
        /// Starts the program registered for exe and returns at once. Each line it prints is
        /// logged under logType; a program that can't be started is logged, not thrown.
        /// </summary>
        public void PushRtmp(string arguments, LogType logType, RegisterExeEnum exe)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var startInfo = new ProcessStartInfo
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (exe == RegisterExeEnum.FFmpeg)
            {
                // The whole argument string goes to cmd /c or sh -c as a single argument, so the
                // shell handles its pipes and quoting.
                var windows = OperatingSystem.IsWindows();
                startInfo.FileName = windows ? "cmd.exe" : "/bin/sh";
                startInfo.ArgumentList.Add(windows ? "/c" : "-c");
                startInfo.ArgumentList.Add(arguments);
            }
            else
            {
                // RealStream starts fenriroStream; FenriroStreamForCapture, the only other
                // non-FFmpeg value, starts the program of that name.
                startInfo.FileName = Path.Combine(folder, exe == RegisterExeEnum.RealStream ? "fenriroStream" : "FenriroStreamForCapture");
                startInfo.Arguments = arguments;
            }
            try
            {
                var process = new Process { StartInfo = startInfo };
                // A null Data marks the end of a stream and is skipped.
                DataReceivedEventHandler log = (sender, e) =>
                {
                    if (e.Data != null) Utils.WriteLog(new Exception(e.Data), logType);
                };
                process.OutputDataReceived += log;
                process.ErrorDataReceived += log;
                process.Start();
                // Reading both redirected pipes asynchronously keeps them drained, so a child that
                // prints a lot does not block on a full pipe.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                FFmpegTokenSource.Token.Register(() =>
                {
                    try
                    {
                        // Killing the whole tree also ends the program that the shell started for
                        // FFmpeg. An error here, such as a process that has already exited, is
                        // logged.
                        process.Kill(true);
                    }
                    catch (Exception ex)
                    {
                        Utils.WriteLog(ex, logType);
                    }
                });
            }
            catch (Exception ex)
            {
                Utils.WriteLog(new Exception($"{startInfo.FileName} {arguments}: {ex.Message}"), logType);
            }
        }
    }
}
