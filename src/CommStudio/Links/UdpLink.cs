/*
 * Binds a UDP socket to LocalPort on all interfaces, receives datagrams on a background thread,
 * and sends each datagram to an endpoint chosen per call. ReadLoop passes each datagram to
 * RaiseReceived tagged with the sender's ip:port, and the same text works as a Send target. Send
 * takes the per-call target first and falls back, through ResolveTarget, to the configured
 * RemoteHost and RemotePort. Close sets _stop and swaps _udp to null before closing the socket,
 * which makes the blocked Receive fail and ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CommStudio.Core
{
    public sealed class UdpLink : LinkBase
    {
        public int LocalPort = 6000;
        public string RemoteHost = "";      // 默认发送目标 IP（可空：仅监听）
        public int RemotePort;
        public bool Broadcast;              // 发送广播
        public string MulticastGroup = ""; // 加入组播（接收）

        private UdpClient _udp;
        private Thread _thread;
        private volatile bool _stop;

        /// <summary>
        /// Open means bound; UDP keeps no connection state.
        /// </summary>
        public override bool IsOpen { get { return _udp != null; } }
        public override string Describe
        {
            get
            {
                string s = "UDP :" + LocalPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The remote part shows only when both host and port are set, the same condition
                // ResolveTarget needs before it uses them.
                if (RemotePort > 0 && RemoteHost.Length > 0) s += " → " + RemoteHost + ":" + RemotePort;
                return s;
            }
        }

        public override void Open()
        {
            if (IsOpen) return;
            UdpClient u = new UdpClient();
            try
            {
                // The socket options are set before Bind so that other sockets can share
                // LocalPort.
                u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                u.ExclusiveAddressUse = false;
                if (Broadcast) u.EnableBroadcast = true;
                u.Client.Bind(new IPEndPoint(IPAddress.Any, LocalPort));
                // An empty MulticastGroup skips the join. A malformed group makes IPAddress.Parse
                // throw; the catch then closes the socket, logs the error and rethrows.
                if (MulticastGroup.Length > 0)
                    u.JoinMulticastGroup(IPAddress.Parse(MulticastGroup));
                _udp = u; _stop = false;
                _thread = new Thread(ReadLoop) { IsBackground = true, Name = "udp-" + LocalPort };
                _thread.Start();
                RaiseLog("UDP 已绑定 " + Describe, false);
            }
            catch (Exception ex) { try { u.Close(); } catch { } RaiseLog("UDP 绑定失败: " + ex.Message, true); throw; }
        }

        private void ReadLoop()
        {
            while (!_stop)
            {
                // A new endpoint on every pass; Receive overwrites it with the sender's address.
                IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                byte[] d;
                // Any error other than the ConnectionReset below ends the loop, including the one
                // Close causes.
                try { d = _udp.Receive(ref ep); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }  // 上次发往的远端端口未打开
                catch (Exception) { break; }
                // Zero-length datagrams are dropped, not reported.
                if (d == null || d.Length == 0) continue;
                RaiseReceived(d, ep.ToString());
            }
        }

        public override void Close()
        {
            _stop = true;
            UdpClient u = Interlocked.Exchange(ref _udp, null);
            if (u != null)
            {
                try { u.DropMulticastGroup(IPAddress.Parse(MulticastGroup)); } catch { }
                try { u.Close(); } catch { }
                try { u.Dispose(); } catch { }
            }
            Thread t = _thread;
            _thread = null;
            if (t != null) { try { if (!t.Join(800)) t.Abort(); } catch { } }
            RaiseLog("UDP 已关闭", false);
        }

        public override int Send(byte[] data, int offset, int count, string target)
        {
            if (!IsOpen) throw new InvalidOperationException("UDP 未打开");
            // Copies the requested slice into its own array, because UdpClient.Send takes a buffer
            // that starts at index 0. Each call sends one datagram of count bytes.
            byte[] buf = new byte[count];
            Array.Copy(data, offset, buf, 0, count);
            IPEndPoint to = ResolveTarget(target);
            if (to == null) throw new InvalidOperationException("未指定远端地址（请在配置里填远端 IP 与端口，或在发送目标里写 ip:port）");
            int sent = _udp.Send(buf, buf.Length, to);
            _tx += sent;
            return sent;
        }

        public IPEndPoint ResolveTarget(string target)
        {
            if (!string.IsNullOrEmpty(target))
            {
                int i = target.LastIndexOf(':');
                int port = 0;
                IPAddress addr;
                if (i > 0 && int.TryParse(target.Substring(i + 1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out port)
                    && IPAddress.TryParse(target.Substring(0, i), out addr))
                    return new IPEndPoint(addr, port);
            }
            if (RemoteHost.Length > 0 && RemotePort > 0)
            {
                IPAddress a;
                // A host that is not an IP literal is looked up through DNS. A failed lookup, or a
                // result with no IPv4 address, leaves a null, and the method returns null.
                if (!IPAddress.TryParse(RemoteHost, out a))
                {
                    try { IPAddress[] all = Dns.GetHostAddresses(RemoteHost); a = Array.Find(all, x => x.AddressFamily == AddressFamily.InterNetwork); } catch { }   // 套接字是 IPv4 的，取第一个 IPv4 地址
                }
                if (a != null) return new IPEndPoint(a, RemotePort);
            }
            return null;
        }
    }
}
