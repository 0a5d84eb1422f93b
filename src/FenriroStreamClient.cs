/*
 * Manages a process named fenriroStream and a TCP link to Ip:Port that carries length-prefixed
 * frames. OpenStreamSignal or GetPort sets Port. Connect or Reconnect then opens a TcpClient,
 * sends a check_key frame, and starts one receive task and one heartbeat task bound to that
 * connection. All state is static and shared: the current client, its reader and writer, the task
 * fields, and a cancellation source that SendMsg cancels and replaces when sending fails. Incoming
 * frames and status events reach callers only through SetLog, and events raised while it is null
 * are dropped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fenriro.Infrastructure.Common;
using Fenriro.Infrastructure.Common.Enumer;
using Fenriro.Infrastructure.Common.Helper;

namespace FenriRo.TeacherLive.LiveSdk
{
    /// <summary>
    /// Holds one decoded frame or one local status event; ReceiveData puts the same text in Status
    /// as in Message.
    /// </summary>
    public class StreamMessage
    {
        public string Action { get; set; }

        public string Message { get; set; }

        public string Status { get; set; }
    }

    public static class FenriroStreamClient
    {
        /// <summary>
        /// Connect and Reconnect replace these fields together; SendMsg writes through _bw, while
        /// each receive task uses the reader it captured.
        /// </summary>
        private static TcpClient _tcpClient;

        private static BinaryReader _br;

        private static BinaryWriter _bw;

        /// <summary>
        /// Incoming frames are raised on the receive task's pool thread, so handlers run off the
        /// caller's thread.
        /// </summary>
        public static Action<StreamMessage> SetLog;

        /// <summary>
        /// It is replaced rather than reset after SendMsg cancels it, and IniThread reads it each
        /// time, so new tasks get the current source's token.
        /// </summary>
        private static CancellationTokenSource FenriroStreamTokenSource { get; set; } = new CancellationTokenSource();

        private static Task _receiveDataTask;

        private static Task _sendHeartTask;

        public static string Ip { get; set; }
        public static int Port { get; set; }

        public static string LogName { get; set; }

        public static bool IsConnected()
        {
            // TcpClient.Connected reflects the socket state as of its last operation, so it can
            // stay true after the peer is gone until a read or write fails.
            return _tcpClient?.Connected ?? false;
        }

        public static bool OpenStreamSignal()
        {
            // When the process already runs, Port is left unchanged, so it must already hold the
            // matching value.
            if (!Process.GetProcessesByName("fenriroStream").Any())
            {
                Port = NetHelper.GetAvailablePort(10000, 9000);
                // The launch is not awaited, so the loop below polls for the process to appear.
                new FFmpegHelper().PushRtmp(Port.ToString(), LogType.Log4NetFile,RegisterExeEnum.RealStream);
                // Gives up after 40 SpinOnce calls and returns false if no process by that name is
                // found.
                var attempts = 40;
                var spinWait = new SpinWait();
                while (attempts-- > 0)
                {
                    if (Process.GetProcessesByName("fenriroStream").Any()) return true;
                    spinWait.SpinOnce();
                }
                return false;
            }
            return true;
        }

        public static void GetPort()
        {
            Port = NetHelper.GetAvailablePort(10000, 9000);
        }

        public static void KillStreamSignal()
        {
            // Kills every process with this name, not only one this class started.
            var processesByName = Process.GetProcessesByName("fenriroStream");
            if (processesByName.Any())
                foreach (var process in processesByName)
                {
                    process.Kill();
                    process.Dispose();
                }
        }

        public static void Reconnect()
        {
            try
            {
                // A live connection is left alone, but the success log below is written in both
                // cases.
                if (!IsConnected())
                {
                    _tcpClient?.Close();
                    _tcpClient = new TcpClient(Ip, Port);
                    var networkStream = _tcpClient.GetStream();
                    _br = new BinaryReader(networkStream);
                    _bw = new BinaryWriter(networkStream);
                    // The check_key frame is sent before the tasks start, so it is the first frame
                    // on the new connection.
                    SendMsg("check_key", "FENRIRO_TEACHER_MASTER");
                    IniThread();
                }
                Utils.WriteLog(new Exception(string.Format("已重连服务端{0}:{1}", Ip, Port)), LogType.WriteToFile, LogName);
            }
            catch (Exception ex)
            {
                Utils.WriteLog(new Exception(string.Format("无重连服务端{0}:{1}", Ip, Port)), LogType.WriteToFile, LogName);
                Utils.WriteLog(ex);
            }
        }

        public static bool Connect()
        {
            try
            {
                // Unlike Reconnect, this always drops the current connection before opening a new
                // one.
                _tcpClient?.Close();
                _tcpClient = new TcpClient(Ip, Port);
                var networkStream = _tcpClient.GetStream();
                _br = new BinaryReader(networkStream);
                _bw = new BinaryWriter(networkStream);
                SetLog?.Invoke(new StreamMessage
                {
                    Action = "Connect",
                    Message = string.Format("已连接到服务端{0}:{1}", Ip, Port),
                    Status = "Connect"
                });
                // If this send fails, SendMsg handles the error itself, and Connect still returns
                // true and starts the tasks.
                SendMsg("check_key", "FENRIRO_TEACHER_MASTER");
            }
            catch (Exception ex)
            {
                Utils.WriteLog(ex);
                SetLog?.Invoke(new StreamMessage
                {
                    Action = "Connect",
                    Message = string.Format("连接服务端出错{0}:{1}", Ip, Port),
                    Status = "Connect"
                });
                // No tasks start on failure; if the constructor threw, _tcpClient still refers to
                // the closed previous client.
                return false;
            }
            //开启线程
            IniThread();
            return true;
        }

        private static void IniThread()
        {
            // Drops only tasks that have already finished. Tasks still running use only the
            // connection they were started for, which Connect and Reconnect close, so they end.
            DisposeThread();
            // Local copies pin each task to this connection, so later reassignment of the fields
            // does not redirect them.
            var client = _tcpClient;
            var br = _br;
            //开启线程接收用户端数据
            _receiveDataTask = Task.Factory.StartNew(() => ReceiveData(client, br), FenriroStreamTokenSource.Token);
            _sendHeartTask = Task.Factory.StartNew(() => SendHeart(client), FenriroStreamTokenSource.Token);
        }

        private static void DisposeThread()
        {
            try
            {
                if (_receiveDataTask?.Status == TaskStatus.Canceled ||
                    _receiveDataTask?.Status == TaskStatus.Faulted ||
                    _receiveDataTask?.Status == TaskStatus.RanToCompletion)
                {
                    _receiveDataTask?.Dispose();
                    _receiveDataTask = null;
                }
                if (_sendHeartTask?.Status == TaskStatus.Canceled ||
                    _sendHeartTask?.Status == TaskStatus.Faulted ||
                    _sendHeartTask?.Status == TaskStatus.RanToCompletion)
                {
                    _sendHeartTask?.Dispose();
                    _sendHeartTask = null;
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Sends one frame every 10 seconds while its connection reports connected and is still the
        /// current one; the first heartbeat goes out 10 seconds after start.
        /// </summary>
        private static void SendHeart(TcpClient client)
        {
            if (client != null)
                while (client.Connected)
                {
                    Thread.Sleep(10000);
                    // After a reconnect, the old client's loop keeps sleeping without sending
                    // until that client reports disconnected.
                    if (client == _tcpClient) SendMsg("heartbeat", "heartbeat");
                }
        }

        private static byte[] IntToBytes(int value)
        {
            var src = new byte[4];
            // Big-endian order: 26 becomes 00 00 00 1A.
            src[0] = (byte)((value >> 24) & 0xFF);
            src[1] = (byte)((value >> 16) & 0xFF);
            src[2] = (byte)((value >> 8) & 0xFF);
            src[3] = (byte)(value & 0xFF);
            return src;
        }

        private static int BytesToInt(byte[] src, int offset)
        {
            // This is the inverse of IntToBytes, reading four bytes at offset: 00 00 00 1A gives
            // 26. A first byte of 0x80 or more gives a negative value, which ReceiveData rejects.
            var value = (src[offset + 3] & 0xFF) |
                        ((src[offset + 2] & 0xFF) << 8) |
                        ((src[offset + 1] & 0xFF) << 16) |
                        ((src[offset + 0] & 0xFF) << 24);
            return value;
        }

        private static byte[] ReadExact(BinaryReader reader, int count)
        {
            using (var ms = new MemoryStream())
            {
                // Reads repeatedly because one Read can return fewer bytes than asked. It returns
                // null if the stream ends first and an empty array when count is 0.
                var chunk = new byte[Math.Min(count, 8192)];
                while (ms.Length < count)
                {
                    var n = reader.Read(chunk, 0, (int)Math.Min(chunk.Length, count - ms.Length));
                    if (n == 0) return null;
                    ms.Write(chunk, 0, n);
                }
                return ms.ToArray();
            }
        }

        public static void SendMsg(string action, string message, int type = 0)
        {
            try
            {
                // Four fixed marker bytes open every frame.
                var fenriro = new byte[] { 88, 84, 72, 75 };
                var messageBuff = Encoding.Default.GetBytes(message);
                var actionBuff = Encoding.Default.GetBytes(action);
                // The length field counts everything after the marker and itself: both 4-byte
                // length fields plus both payloads. For action and message "heartbeat" (9 bytes
                // each) it is 26, and the whole frame is 34 bytes.
                var length = IntToBytes(messageBuff.Length + actionBuff.Length + 8);
                var actionLength = IntToBytes(actionBuff.Length);
                var messageLength = IntToBytes(messageBuff.Length);
                // Layout is marker, total length, action length, action bytes, message length,
                // message bytes, with every integer big-endian.
                var sendData = fenriro.Concat(length).Concat(actionLength).Concat(actionBuff)
                    .Concat(messageLength).Concat(messageBuff).ToArray();
                // Only the current connection's writer is used; a frame sent while disconnected is
                // dropped, not queued.
                if (_tcpClient != null && _tcpClient.Connected)
                {
                    _bw.Write(sendData);
                    _bw.Flush();
                }
                else
                {
                    // Cancels the current source at most once and installs a fresh one, so tasks
                    // started by a later Connect get an uncanceled token.
                    if (!FenriroStreamTokenSource.IsCancellationRequested)
                    {
                        FenriroStreamTokenSource.Cancel();
                        FenriroStreamTokenSource = new CancellationTokenSource();
                    }
                    SetLog?.Invoke(new StreamMessage
                    {
                        Action = "status",
                        Message = "推流服务连接失败",
                        Status = "error"
                    });
                }
            }
            catch (Exception ex)
            {
                Utils.WriteLog(ex);
                Utils.WriteLog(new Exception(string.Format("发送消息到服务端出错： SendMsg {0}", ex)), LogType.WriteToFile, LogName);
                if (!FenriroStreamTokenSource.IsCancellationRequested)
                {
                    FenriroStreamTokenSource.Cancel();
                    FenriroStreamTokenSource = new CancellationTokenSource();
                }
                SetLog?.Invoke(new StreamMessage
                {
                    Action = "status",
                    Message = "推流服务连接失败",
                    Status = "error"
                });
            }
        }

        /// <summary>
        /// Runs on the task IniThread started for one connection. It stops when that client reports
        /// disconnected, the stream ends, or a negative length arrives.
        /// </summary>
        private static void ReceiveData(TcpClient client, BinaryReader br)
        {
            try
            {
                while (client.Connected)
                    if (br != null)
                        try
                        {
                            // The first four header bytes are the marker; only the length at
                            // offset 4 is used.
                            var header = ReadExact(br, 8);
                            if (header == null) break;
                            var bodyLength = BytesToInt(header, 4);
                            if (bodyLength < 0) break;
                            var body = ReadExact(br, bodyLength);
                            if (body == null) break;
                            // The whole body has already been consumed, so skipping a short frame
                            // keeps the stream aligned on the next header.
                            if (bodyLength < 8) continue;
                            var actionLength = BytesToInt(body, 0);
                            // actionLength must leave room for both length fields: a 26-byte body
                            // with actionLength 9 passes, since 9 <= 18.
                            if (actionLength < 0 || actionLength > bodyLength - 8) continue;
                            var action = Encoding.Default.GetString(body, 4, actionLength);
                            // The message length sits right after the action bytes: with
                            // actionLength 9 it is read at offset 13, and the message starts at
                            // offset 17.
                            var messageLength = BytesToInt(body, actionLength + 4);
                            // The message must fit in the remaining bytes: 26 - 8 - 9 = 9, so a
                            // 9-byte message fits exactly.
                            if (messageLength < 0 || messageLength > bodyLength - 8 - actionLength) continue;
                            var message = Encoding.Default.GetString(body, actionLength + 8, messageLength);
                            SetLog?.Invoke(new StreamMessage
                            {
                                Action = action,
                                Message = message,
                                Status = message
                            });
                        }
                        catch (Exception ex)
                        {
                            // Read failures are caught here as well, so the loop ends only through
                            // a break or when client.Connected turns false.
                            Utils.WriteLog(ex);
                        }
            }
            catch (Exception ex)
            {
                Utils.WriteLog(ex);
                Utils.WriteLog(new Exception(string.Format("接收服务端消息异常： ReceiveData {0}", ex)), LogType.WriteToFile, LogName);
            }
        }
    }
}
