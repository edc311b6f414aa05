/*
 * Listens on a TCP port and keeps one Session per accepted client, each with its own reader
 * thread. AcceptLoop adds sessions to _sessions and SessionLoop removes them when their client
 * disconnects. Those two, plus Send, Remotes and Close, touch the list only under _sync. Received
 * bytes go to RaiseReceived tagged with the session's endpoint name, and each accept, disconnect
 * and Close reports a fresh snapshot through RaiseClients. Close stops the listener, closes every
 * session and clears the list, which ends the reader loops.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CommStudio.Core
{
    public sealed class TcpServerLink : LinkBase
    {
        public int ListenPort = 5000;

        private TcpListener _listener;
        private Thread _accept;
        private volatile bool _stop;
        private readonly object _sync = new object();
        private readonly List<Session> _sessions = new List<Session>();

        /// <summary>
        /// Open means listening; it does not depend on any client being connected.
        /// </summary>
        public override bool IsOpen { get { return _listener != null; } }
        public override string Describe { get { return "TCP服务端 :" + ListenPort.ToString(System.Globalization.CultureInfo.InvariantCulture); } }

        public override List<string> Remotes
        {
            get
            {
                List<string> l = new List<string>();
                // Returns a copy made under the lock, so callers can iterate it while sessions
                // come and go.
                lock (_sync) { foreach (Session s in _sessions) l.Add(s.Name); }
                return l;
            }
        }

        public override void Open()
        {
            if (IsOpen) return;
            TcpListener l = new TcpListener(IPAddress.Any, ListenPort);
            try
            {
                // ReuseAddress and non-exclusive use let another socket bind the same port. The
                // listener accepts a backlog of 64 pending connections.
                l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                l.ExclusiveAddressUse = false;
                l.Start(64);
                _listener = l; _stop = false;
                _accept = new Thread(AcceptLoop) { IsBackground = true, Name = "tcps-" + ListenPort };
                _accept.Start();
                RaiseLog("开始监听 " + Describe, false);
            }
            catch (Exception ex) { try { l.Stop(); } catch { } RaiseLog("监听失败: " + ex.Message, true); throw; }
        }

        private void AcceptLoop()
        {
            while (!_stop)
            {
                TcpClient c;
                // Blocks until a client connects. When Close stops the listener this throws, which
                // ends the loop.
                try { c = _listener.AcceptTcpClient(); }
                catch (Exception) { break; }
                Session s = new Session { Client = c, Stream = c.GetStream(), Name = SafeEndPoint(c) };
                // The session is added before its thread starts, so the Remove in SessionLoop
                // cannot run before the Add.
                s.Thread = new Thread(delegate() { SessionLoop(s); }) { IsBackground = true };
                lock (_sync) { _sessions.Add(s); }
                s.Thread.Start();
                RaiseLog("客户端接入: " + s.Name, false);
                NotifyClients();
            }
        }

        private void SessionLoop(Session s)
        {
            byte[] buf = new byte[65536];
            while (!_stop)
            {
                int n;
                // A read error, or a zero-byte read meaning the client closed, ends the session.
                try { n = s.Stream.Read(buf, 0, buf.Length); }
                catch (Exception) { break; }
                if (n <= 0) break;
                byte[] d = new byte[n];
                Array.Copy(buf, d, n);
                RaiseReceived(d, s.Name);
            }
            // Runs on the session's own thread. After Close has cleared the list, Remove simply
            // finds nothing.
            lock (_sync) { _sessions.Remove(s); }
            try { s.Client.Close(); } catch { }
            RaiseLog("客户端断开: " + s.Name, false);
            NotifyClients();
        }

        private void NotifyClients() { RaiseClients(Remotes); }

        /// <summary>
        /// The result serves as the session's key. It is "?" when the endpoint cannot be read, so
        /// several sessions may share that name.
        /// </summary>
        private static string SafeEndPoint(TcpClient c) { try { return c.Client.RemoteEndPoint.ToString(); } catch { return "?"; } }

        public override void Close()
        {
            _stop = true;
            TcpListener l = Interlocked.Exchange(ref _listener, null);
            if (l != null) { try { l.Stop(); } catch { } }
            lock (_sync)
            {
                foreach (Session s in _sessions)
                {
                    try { s.Stream.Dispose(); } catch { }
                    try { s.Client.Close(); } catch { }
                }
                _sessions.Clear();
            }
            Thread t = _accept;
            _accept = null;
            if (t != null) { try { if (!t.Join(800)) t.Abort(); } catch { } }
            RaiseLog("已停止监听", false);
            NotifyClients();
        }

        /// <summary>
        /// An empty target sends to every client; otherwise only sessions whose Name equals target
        /// receive the data.
        /// </summary>
        public override int Send(byte[] data, int offset, int count, string target)
        {
            if (!IsOpen) throw new InvalidOperationException("服务端未启动");
            int sent = 0;
            bool any = false;
            Exception err = null;
            lock (_sync)
            {
                foreach (Session s in _sessions)
                {
                    if (!string.IsNullOrEmpty(target) && s.Name != target) continue;
                    // A failing client is logged and skipped while the others still receive. For
                    // example, three clients, count 10 and one failed write give sent = 20, so the
                    // result can exceed count.
                    try { s.Stream.Write(data, offset, count); s.Stream.Flush(); sent += count; any = true; }
                    catch (Exception ex) { err = ex; RaiseLog("发送到 " + s.Name + " 失败: " + ex.Message, true); }
                }
            }
            // When no write succeeded, the last write error is thrown; if none was attempted, the
            // error says there is no client or no such target.
            if (!any) throw err ?? new InvalidOperationException(string.IsNullOrEmpty(target) ? "没有已连接的客户端" : "目标客户端不存在: " + target);
            _tx += sent;
            return sent;
        }

        /// <summary>
        /// Per-client state: the client, its stream, its reader thread, and the endpoint text that
        /// names it in Remotes, received data and Send targets.
        /// </summary>
        private sealed class Session
        {
            public TcpClient Client;
            public NetworkStream Stream;
            public Thread Thread;
            public string Name;
        }
    }
}
