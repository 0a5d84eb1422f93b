// Stand-in for the capture program FenriroStreamForCapture of push mode FenriroStream, a program of
// its own that is not rebuilt: it prints the arguments it was started with and runs until it is ended.
using System;
using System.Threading;

Console.WriteLine("FenriroStreamForCapture " + string.Join(" | ", args));
Thread.Sleep(Timeout.Infinite);
