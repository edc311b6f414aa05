/*
 * Runs the link classes end to end against real endpoints: a socat pseudo-terminal pair for the
 * serial link, and loopback sockets for the TCP server, TCP client and UDP links. Each test
 * attaches queue-backed handlers to the Received and Logged events before opening a link, then
 * drives traffic and checks the queued events, the byte counters and IsOpen. Helpers pick free
 * loopback ports and start socat. Every test closes its links and removes its temp resources in
 * finally, so a failed assertion leaves no open sockets, running processes or directories.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CommStudio.Core;
using Xunit;

namespace CommStudio.Tests
{
    /// <summary>链路：串口（socat 虚拟串口对）、TCP 服务端/客户端、UDP 的打开、收发、客户端列表与日志。</summary>
    public class LinkTests
    {
        // 像 SessionView 一样挂上事件：收到的数据与日志进队列
        private static BlockingCollection<LinkDataEventArgs> Rx(ILink l)
        {
            // The handler runs on the link's receive thread, and BlockingCollection lets the test
            // thread wait for it with a timeout.
            var q = new BlockingCollection<LinkDataEventArgs>();
            l.Received += (s, e) => q.Add(e);
            return q;
        }
        private static ConcurrentQueue<LinkLogEventArgs> Log(ILink l)
        {
            // ConcurrentQueue is used because events can arrive on a background thread while
            // Assert.Contains enumerates the queue, and that enumeration works on a snapshot.
            var q = new ConcurrentQueue<LinkLogEventArgs>();
            l.Logged += (s, e) => q.Enqueue(e);
            return q;
        }
        // 累积收到的数据直到 n 字节（TCP/串口可能分片），限时 3 秒
        private static string Take(BlockingCollection<LinkDataEventArgs> q, int n)
        {
            var sb = new List<byte>();
            LinkDataEventArgs e;
            while (sb.Count < n && q.TryTake(out e, 3000)) sb.AddRange(e.Data);
            return Encoding.ASCII.GetString(sb.ToArray());
        }
        private static int FreePort(bool udp)
        {
            // Binding to port 0 makes the OS assign a free port. The socket is released at once so
            // the link under test can bind the same number.
            if (udp) using (var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) return ((IPEndPoint)u.Client.LocalEndPoint).Port;
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
        }
        private static void Send(ILink l, string s, string target) { byte[] b = Encoding.ASCII.GetBytes(s); l.Send(b, 0, b.Length, target); }
        // socat 虚拟串口对：dir 下的 A 与 B 两端互通
        private static Process PtyPair(out string dir, out string a, out string b)
        {
            dir = Path.Combine(Path.GetTempPath(), "cs-pty-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            a = Path.Combine(dir, "A"); b = Path.Combine(dir, "B");
            // raw and echo=0 stop the pty from line-editing or echoing, so bytes written on one
            // side arrive unchanged on the other. The link= options create symlinks A and B inside
            // the unique directory.
            Process socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + a + " pty,raw,echo=0,link=" + b) { UseShellExecute = false });
            // socat creates the symlinks asynchronously, so this polls up to 100 × 30 ms (about 3
            // s) for both to appear before returning the paths.
            for (int i = 0; i < 100 && !(File.Exists(a) && File.Exists(b)); i++) Thread.Sleep(30);
            return socat;
        }

        [Fact]
        public void Serial_SendsAndReceivesOverPtyPair()
        {
            string dir, a, b;
            Process socat = PtyPair(out dir, out a, out b);
            // pty 不支持 DTR/RTS 的 ioctl（ENOTTY），这里按用户在配置里关掉 DTR/RTS 打开
            var link = new SerialLink { PortName = SerialPorts.NormalizePortName(a), BaudRate = 115200, DtrEnable = false, RtsEnable = false };
            var rx = Rx(link); var log = Log(link);
            try
            {
                link.Open();
                Assert.True(link.IsOpen);
                Assert.Contains(log, e => e.Message.StartsWith("串口已打开") && !e.IsError);
                // A buffer size of 1 stops FileStream from holding back writes or reading ahead,
                // so the B end behaves like a raw device.
                using (var fb = new FileStream(b, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
                {
                    Send(link, "ping", null);
                    var buf = new byte[4]; int n = 0;
                    // A read on the pty blocks until data arrives, so it runs on a background
                    // thread and Join(3000) bounds the wait. The loop gathers all 4 bytes of
                    // "ping" and stops early if the stream ends.
                    var rd = new Thread(() => { while (n < 4) { int k = fb.Read(buf, n, 4 - n); if (k <= 0) break; n += k; } }) { IsBackground = true };
                    rd.Start();
                    Assert.True(rd.Join(3000));
                    Assert.Equal("ping", Encoding.ASCII.GetString(buf));

                    fb.Write(Encoding.ASCII.GetBytes("pong!"), 0, 5); fb.Flush();
                    Assert.Equal("pong!", Take(rx, 5));
                }
                // The counters hold payload bytes in each direction: 4 sent ("ping") and 5
                // received ("pong!").
                Assert.Equal(4, link.TxBytes);
                Assert.Equal(5, link.RxBytes);
            }
            finally
            {
                link.Close();
                // Kill throws if socat has already exited; the throw is swallowed so cleanup still
                // reaches the directory delete.
                try { socat.Kill(); socat.WaitForExit(2000); } catch { }
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        [Fact]
        public void Serial_DeviceGone_LogsErrorAndNoLongerOpen()
        {
            string dir, a, b;
            Process socat = PtyPair(out dir, out a, out b);
            // Unlike the first serial test, this one uses the raw path without NormalizePortName.
            var link = new SerialLink { PortName = a, DtrEnable = false, RtsEnable = false };
            var log = Log(link);
            try
            {
                link.Open();
                // 设备拔出：虚拟串口对的另一端消失，读线程应报错并关闭串口
                socat.Kill(); socat.WaitForExit(2000);
                // The read thread reacts asynchronously, so this waits up to about 3 s until both
                // the open message and the read-failure message are logged and the link reports
                // closed.
                for (int i = 0; i < 100 && (log.Count < 2 || link.IsOpen); i++) Thread.Sleep(30);
                Assert.Contains(log, e => e.IsError && e.Message.StartsWith("串口读取失败"));
                Assert.False(link.IsOpen);
            }
            finally
            {
                link.Close();
                try { socat.Kill(); } catch { }
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        [Fact]
        public void Serial_OpenMissingPort_ThrowsIOException()
        {
            // A fresh GUID under the temp directory gives a path that does not exist.
            var link = new SerialLink { PortName = Path.Combine(Path.GetTempPath(), "cs-none-" + Guid.NewGuid().ToString("N")) };
            var log = Log(link);
            try
            {
                Assert.Throws<IOException>(() => link.Open());
                Assert.False(link.IsOpen);
                Assert.Contains(log, e => e.IsError && e.Message.StartsWith("打开串口失败"));
            }
            finally { link.Close(); }
        }

        [Fact]
        public void Tcp_ServerListsClient_SendsByNameAndToAll()
        {
            int port = FreePort(false);
            var srv = new TcpServerLink { ListenPort = port };
            var cli = new TcpClientLink { Host = "127.0.0.1", Port = port };
            var clients = new BlockingCollection<List<string>>();
            // Each change to the server's client list is queued, so the test can wait for the
            // connect and disconnect notifications in turn.
            srv.ClientsChanged += (s, e) => clients.Add(e.Clients);
            var srvRx = Rx(srv); var srvLog = Log(srv); var cliRx = Rx(cli);
            try
            {
                srv.Open();
                cli.Open();
                List<string> list;
                // The first notification after connecting holds exactly the one accepted client,
                // and its name then serves as a send target.
                Assert.True(clients.TryTake(out list, 3000));
                Assert.Single(list);
                string name = list[0];
                Assert.Equal(list, srv.Remotes);
                Assert.Contains(srvLog, e => e.Message == "客户端接入: " + name);

                Send(cli, "up", null);
                Assert.Equal("up", Take(srvRx, 2));

                // A client name as target sends to that client only; an empty target sends to
                // every connected client.
                Send(srv, "one", name);
                Assert.Equal("one", Take(cliRx, 3));
                Send(srv, "all", "");
                Assert.Equal("all", Take(cliRx, 3));
                // 6 is 3 bytes for "one" plus 3 for "all".
                Assert.Equal(6, srv.TxBytes);
                // A target that names no connected client raises an exception instead of being
                // dropped.
                Assert.Throws<InvalidOperationException>(() => Send(srv, "x", "127.0.0.1:1"));

                // 客户端断开：列表清空，再发给全部应报无客户端
                cli.Close();
                Assert.True(clients.TryTake(out list, 3000));
                Assert.Empty(list);
                Assert.Empty(srv.Remotes);
                Assert.Throws<InvalidOperationException>(() => Send(srv, "x", ""));
            }
            finally { cli.Close(); srv.Close(); }
        }

        [Fact]
        public void TcpClient_PeerCloses_NoLongerOpenAndReconnects()
        {
            int port = FreePort(false);
            var peer = new TcpListener(IPAddress.Loopback, port); peer.Start();
            var cli = new TcpClientLink { Host = "127.0.0.1", Port = port };
            var log = Log(cli);
            try
            {
                cli.Open();
                // Accepting and then closing the server side at once makes the client's reader see
                // the connection end.
                peer.AcceptTcpClient().Close();
                // Polls up to about 3 s for the link to notice the disconnect.
                for (int i = 0; i < 100 && cli.IsOpen; i++) Thread.Sleep(30);
                Assert.Contains(log, e => e.Message == "连接已断开");
                Assert.False(cli.IsOpen);
                // 不自动重连时可由用户再次连接
                cli.Open();
                using (TcpClient again = peer.AcceptTcpClient())
                {
                    Assert.True(cli.IsOpen);
                    Send(cli, "re", null);
                    var buf = new byte[2];
                    // The peer reads the 2 bytes of "re" to show that the reopened connection
                    // carries data.
                    Assert.Equal(2, again.GetStream().Read(buf, 0, 2));
                }
            }
            finally { cli.Close(); peer.Stop(); }
        }

        [Fact]
        public void Udp_ExchangesByDefaultRemoteAndByTarget()
        {
            int pa = FreePort(true), pb = FreePort(true);
            // a has a default remote (b's port) and b has none, so b can only send to explicit
            // targets.
            var a = new UdpLink { LocalPort = pa, RemoteHost = "127.0.0.1", RemotePort = pb };
            var b = new UdpLink { LocalPort = pb };
            var aRx = Rx(a); var bRx = Rx(b);
            try
            {
                a.Open(); b.Open();
                // 无目标时走配置里的远端
                Send(a, "hi", null);
                LinkDataEventArgs got;
                Assert.True(bRx.TryTake(out got, 3000));
                Assert.Equal("hi", Encoding.ASCII.GetString(got.Data));
                // Remote is formatted as "ip:port", and the next step shows that the same form is
                // accepted as a send target.
                Assert.Equal("127.0.0.1:" + pa, got.Remote);

                // 按收到的来源 ip:port 回发（从站应答即如此）
                Send(b, "back", got.Remote);
                Assert.Equal("back", Take(aRx, 4));
                Assert.Equal(4, b.TxBytes);
                Assert.Equal(4, a.RxBytes);

                // 既无目标也无远端配置：不能发
                Assert.Throws<InvalidOperationException>(() => Send(b, "x", null));
                // A target without a port is rejected, just like a missing target.
                Assert.Throws<InvalidOperationException>(() => Send(b, "x", "no-port"));

                // 关闭后可立即重绑同一端口
                a.Close();
                // Reopening on the same port right after Close shows that the socket was released.
                a.Open();
                Assert.True(a.IsOpen);
            }
            finally { a.Close(); b.Close(); }
        }
    }
}
