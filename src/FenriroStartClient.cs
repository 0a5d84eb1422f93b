using System;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fenriro.Infrastructure.Common;

namespace FenriRo.TeacherLive.LiveSdk
{
    /// <summary>
    /// A single shared TCP connection to the FenriroStart service at Ip:Port. Set Ip and Port
    /// before Connect.
    /// </summary>
    public static class FenriroStartClient
    {
        private static TcpClient _tcpClient;
        private static BinaryReader _br;
        private static BinaryWriter _bw;
        public static Action<string> ProcessMessage;
        private static CancellationTokenSource FenriroStartTokenSource { get; set; } = new CancellationTokenSource();

        public static string Ip { get; set; }
        public static int Port { get; set; }

        public static string LogName { get; set; }

        public static bool IsConnected()
        {
            return _tcpClient?.Connected ?? false;
        }

        /// <summary>
        /// Returns false and logs instead of throwing. On success it starts the background receive
        /// loop.
        /// </summary>
        public static bool Connect()
        {
            try
            {
                _tcpClient?.Close();
                _tcpClient = new TcpClient(Ip, Port);
                var networkStream = _tcpClient.GetStream();
                _br = new BinaryReader(networkStream);
                _bw = new BinaryWriter(networkStream);

                Utils.WriteLog(new Exception($"已连接到服务端{Ip}:{Port}"), LogType.FenriroStart, LogName);

                IniThread();

                return true;
            }
            catch (Exception ex)
            {
                Utils.WriteLog(new Exception($"连接服务端出错{Ip}:{Port}"), LogType.FenriroStart, LogName);
                Utils.WriteLog(ex);
                return false;
            }
        }

        private static Task _receiveDataTask;

        /// <summary>
        /// The loop reads only the connection it was started for.
        /// </summary>
        private static void IniThread()
        {            
            var client = _tcpClient;
            _receiveDataTask = Task.Factory.StartNew(() => ReceiveData(client), FenriroStartTokenSource.Token);
        }

        /// <summary>
        /// Cancels the old token before replacing it. The previous loop reads only its own socket,
        /// so it ends when that socket is closed. Failures are only logged, and the caller is not
        /// told.
        /// </summary>
        public static void Reconnect()
        {
            try
            {
                FenriroStartTokenSource.Cancel();
                FenriroStartTokenSource = new CancellationTokenSource();
                _tcpClient?.Close();
                _tcpClient = new TcpClient(Ip, Port);
                var networkStream = _tcpClient.GetStream();
                _br = new BinaryReader(networkStream);
                _bw = new BinaryWriter(networkStream);

                Utils.WriteLog(new Exception($"已连接到服务端{Ip}:{Port}"), LogType.FenriroStart, LogName);

                IniThread();
            }
            catch (Exception ex)
            {
                Utils.WriteLog(new Exception($"连接服务端出错{Ip}:{Port}"), LogType.FenriroStart, LogName);
                Utils.WriteLog(ex);
            }
        }

        /// <summary>
        /// Throws NullReferenceException if Connect never succeeded, because the reader, writer and
        /// client are still null.
        /// </summary>
        public static void Dispose()
        {
            DisposeThread();
            _br.Close();
            _bw.Close();
            _tcpClient.Close();

            _br.Dispose();
            _bw.Dispose();
            Utils.WriteLog(new Exception($"断开服务端连接{Ip}:{Port}"), LogType.FenriroStart, LogName);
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
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Encodes with the system ANSI code page and writes raw bytes with no length prefix or
        /// delimiter. When disconnected, it reconnects and then sends the message.
        /// </summary>
        public static void SendMsg(string message)
        {
            try
            {
                Utils.WriteLog(new Exception("发送消息到服务端： SendMsg " + message), LogType.FenriroStart, LogName);
                var data = Encoding.Default.GetBytes(message);

                if (_tcpClient.Connected)
                {
                    _bw.Write(data);
                    _bw.Flush();
                }
                else
                {
                    Reconnect();
                    _bw.Write(data);
                    _bw.Flush();
                }
            }
            catch (Exception exception)
            {
                Utils.WriteLog(exception);
            }
        }

        private static void ReceiveData(TcpClient client)
        {
            try
            {
                var decoder = Encoding.Default.GetDecoder();
                // Connected reflects the last socket operation, so the loop exits only after a
                // read or write fails.
                while (client.Connected)
                {
                    if (_br != null)
                    {
                        try
                        {
                            var bytes = new byte[1024];
                            // Each read of up to 1024 bytes is treated as one message, so the
                            // service's messages may be split or merged. A zero-length read means
                            // the peer closed, which ends the loop. The decoder keeps a character
                            // cut at the end of a read for the next one.
                            var length = client.Client.Receive(bytes, 0, bytes.Length, SocketFlags.None);
                            if (length == 0) break;
                            var chars = new char[decoder.GetCharCount(bytes, 0, length)];
                            var msg = new string(chars, 0, decoder.GetChars(bytes, 0, length, chars, 0));

                            Utils.WriteLog(new Exception($"接收到服务端消息：{msg}"), LogType.FenriroStart, LogName);

                            ProcessMessage?.Invoke(msg);                            
                        }
                        catch (Exception exception)
                        {
                            Utils.WriteLog(exception);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Utils.WriteLog(exception);
            }
        }

    }
}
