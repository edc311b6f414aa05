/*
 * Connects to a single TCP server and moves bytes both ways: Open connects within a three-second
 * limit and starts ReadLoop on a background thread, while Send writes on the caller's thread.
 * ReadLoop passes each chunk to RaiseReceived, tagged with the remote endpoint, until the peer
 * closes or a read fails. After that, if AutoReconnect is set, it retries Open up to ten times,
 * one second apart. Otherwise it drops the dead connection so IsOpen turns false. Close sets _stop
 * first so the loop does neither.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CommStudio.Core
{
    public sealed class TcpClientLink : LinkBase
    {
        public string Host = "127.0.0.1";
        public int Port = 5000;
        public int LocalPort;          // 指定本地端口，0=系统分配
        public bool AutoReconnect;

        private TcpClient _cli;
        private NetworkStream _stream;
        private Thread _thread;
        private volatile bool _stop;

        /// <summary>
        /// Connected reflects the last socket operation, so after the peer goes away it can stay
        /// true until a read or write fails.
        /// </summary>
        public override bool IsOpen { get { return _cli != null && _cli.Connected; } }
        public override string Describe { get { return "TCP客户端 " + Host + ":" + Port.ToString(System.Globalization.CultureInfo.InvariantCulture); } }

        public override void Open()
        {
            if (IsOpen) return;
            // When LocalPort is positive the client binds to that port on all interfaces;
            // otherwise the system chooses one.
            TcpClient c = LocalPort > 0 ? new TcpClient(new IPEndPoint(IPAddress.Any, LocalPort)) : new TcpClient();
            try
            {
                IAsyncResult ar = c.BeginConnect(Host, Port, null, null);
                // BeginConnect with a 3000 ms wait limits the connect time. On timeout the client
                // is closed and an IOException is thrown, which the catch below logs and rethrows.
                if (!ar.AsyncWaitHandle.WaitOne(3000)) { try { c.Close(); } catch { } throw new IOException("连接超时: " + Host + ":" + Port); }
                c.EndConnect(ar);
                _cli = c; _stream = c.GetStream(); _stop = false;
                _thread = new Thread(ReadLoop) { IsBackground = true, Name = "tcpc-" + Port };
                _thread.Start();
                RaiseLog("已连接 " + Describe, false);
            }
            catch (Exception ex) { try { c.Close(); } catch { } RaiseLog("连接失败: " + ex.Message, true); throw; }
        }

        private void ReadLoop()
        {
            byte[] buf = new byte[65536];
            while (!_stop)
            {
                int n;
                // Read returns 0 when the peer closes the connection. An exception, including the
                // one Close causes by disposing the stream, also ends the loop.
                try { n = _stream.Read(buf, 0, buf.Length); } catch (Exception) { break; }
                if (n <= 0) { RaiseLog("连接已断开", false); break; }
                byte[] d = new byte[n];
                Array.Copy(buf, d, n);
                RaiseReceived(d, RemoteText());
            }
            if (AutoReconnect && !_stop)
            {
                // Each attempt discards the old client, then calls Open, which starts a new reader
                // thread; this thread then exits. After ten failures the link stays closed.
                for (int i = 0; i < 10 && !_stop; i++)
                {
                    Sleep(1000);
                    try { CloseSilent(); Open(); break; } catch { }
                }
            }
            else if (!_stop) CloseSilent();     // 不自动重连：关掉死连接，IsOpen 随之为 false，可再次 Open
        }
        private void CloseSilent()
        {
            try { if (_stream != null) _stream.Dispose(); } catch { }
            try { if (_cli != null) _cli.Close(); } catch { }
            _stream = null; _cli = null;
        }
        /// <summary>
        /// Gives "" when there is no client or the endpoint cannot be read.
        /// </summary>
        private string RemoteText() { try { return _cli == null ? "" : _cli.Client.RemoteEndPoint.ToString(); } catch { return ""; } }

        public override void Close()
        {
            // _stop comes before disposal so ReadLoop neither reconnects nor closes anything
            // again. The reader then gets 800 ms to exit before Abort.
            _stop = true;
            try { if (_stream != null) _stream.Dispose(); } catch { }
            try { if (_cli != null) _cli.Close(); } catch { }
            _stream = null; _cli = null;
            Thread t = _thread;
            _thread = null;
            if (t != null) { try { if (!t.Join(800)) t.Abort(); } catch { } }
            RaiseLog("连接已关闭", false);
        }

        public override int Send(byte[] data, int offset, int count, string target)
        {
            // Writes and flushes on the caller's thread. target is ignored because there is only
            // one peer.
            if (!IsOpen) throw new InvalidOperationException("TCP 未连接");
            _stream.Write(data, offset, count);
            _stream.Flush();
            _tx += count;
            return count;
        }
    }
}
