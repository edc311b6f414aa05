/*
 * Wraps a Windows serial port as a link: SerialPorts enumerates and matches port names, and
 * SerialLink opens the port with its configured settings, reads on a background thread and writes
 * on the caller's thread. Open retries up to six times before throwing. On success it starts
 * ReadLoop, which hands each chunk of bytes to RaiseReceived until Close sets _stop and swaps
 * _port to null. ReadLoop and Close share _port and _stop, so the loop rereads _port on every pass
 * and stops once it sees null or a closed port. List joins names from SerialPort.GetPortNames with
 * captions from a WMI query to give each port a readable description.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

namespace CommStudio.Core
{
    /// <summary>
    /// One enumerated port: Name is the name as the system reports it, and Desc is a
    /// caption-derived description that stays empty when none was found. ToString shows "COM3 -
    /// desc", or just the name.
    /// </summary>
    public sealed class PortInfo
    {
        public string Name = "";
        public string Desc = "";
        public override string ToString() { return string.IsNullOrEmpty(Desc) ? Name : Name + " - " + Desc; }
    }

    public static class SerialPorts
    {
        /// <summary>
        /// Finds the first COMn token anywhere in the text, ignoring case, and rebuilds it with an
        /// upper-case prefix, so "com7 - USB" becomes "COM7". Text without such a token comes back
        /// trimmed, and null or empty input gives "".
        /// </summary>
        public static string NormalizePortName(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            Match m = Regex.Match(text, @"(COM\d+)", RegexOptions.IgnoreCase);
            if (m.Success) return "COM" + m.Groups[1].Value.Substring(3);
            return text.Trim();
        }

        /// <summary>
        /// Compares normalized names case-insensitively, so "COM3 - desc" still matches the
        /// system's "COM3". An empty name, or any failure while enumerating ports, yields false.
        /// </summary>
        public static bool Exists(string portName)
        {
            string want = NormalizePortName(portName);
            if (want.Length == 0) return false;
            try
            {
                foreach (string n in SerialPort.GetPortNames())
                    if (string.Equals(NormalizePortName(n), want, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        public static List<PortInfo> List()
        {
            Dictionary<string, string> desc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The description lookup is best effort: if WMI is unavailable or the query throws,
            // ports are still listed, with empty descriptions.
            try
            {
                // Selects Plug and Play devices whose caption contains "(COM", such as "USB Serial
                // Port (COM5)".
                using (ManagementObjectSearcher q = new ManagementObjectSearcher(@"root\CIMV2", "SELECT Caption, Name FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'"))
                {
                    foreach (ManagementObject o in q.Get())
                    {
                        string cap = o["Caption"] == null ? "" : o["Caption"].ToString();
                        Match m = Regex.Match(cap, @"\((COM\d+)\)");
                        if (m.Success)
                        {
                            string p = m.Groups[1].Value;
                            // Removes the "(COMn)" part to leave the description, so "USB Serial
                            // Port (COM5)" gives "USB Serial Port". If nothing remains, the whole
                            // caption is kept. A later device with the same port overwrites an
                            // earlier one.
                            string d = cap.Replace(m.Value, "").Trim();
                            if (d.Length == 0) d = cap;
                            desc[p] = d;
                        }
                    }
                }
            }
            catch { }

            List<PortInfo> list = new List<PortInfo>();
            string[] names;
            try { names = SerialPort.GetPortNames(); } catch { names = new string[0]; }
            // Sorts by trailing number, so COM2 comes before COM10 rather than after it as in a
            // plain string sort.
            Array.Sort(names, ComparePort);
            foreach (string p in names)
            {
                string d;
                list.Add(new PortInfo { Name = p, Desc = desc.TryGetValue(p, out d) ? d : "" });
            }
            return list;
        }

        private static int ComparePort(string a, string b)
        {
            // Equal numbers, including two names without digits, fall back to an ordinal
            // comparison so the order is deterministic.
            int na = Num(a), nb = Num(b);
            if (na != nb) return na.CompareTo(nb);
            return string.Compare(a, b, StringComparison.Ordinal);
        }
        /// <summary>
        /// Steps back over trailing digits and parses them, so "COM12" gives 12. A name with no
        /// trailing digits, or digits too large for int, gives int.MaxValue and sorts after every
        /// numbered port.
        /// </summary>
        private static int Num(string s)
        {
            int i = s.Length - 1;
            while (i >= 0 && char.IsDigit(s[i])) i--;
            int n;
            return (i + 1 < s.Length && int.TryParse(s.Substring(i + 1), out n)) ? n : int.MaxValue;
        }
    }

    public sealed class SerialLink : LinkBase
    {
        /// <summary>
        /// Open reads these settings when it creates the SerialPort, so changing them while the
        /// port is open does not reconfigure it.
        /// </summary>
        public string PortName = "COM1";
        public int BaudRate = 9600;
        public int DataBits = 8;
        public StopBits StopBits = StopBits.One;
        public Parity Parity = Parity.None;
        public Handshake Handshake = Handshake.None;
        public bool DtrEnable = true;
        public bool RtsEnable = true;

        private SerialPort _port;
        private Thread _thread;
        /// <summary>
        /// Close sets _stop and ReadLoop polls it on another thread, hence volatile.
        /// </summary>
        private volatile bool _stop;

        public override bool IsOpen { get { return _port != null && _port.IsOpen; } }
        public override string Describe
        {
            // Compact notation such as "COM1 9600,8,N,1". The invariant culture keeps the number
            // format fixed.
            get { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1},{2},{3},{4}", PortName, BaudRate, DataBits, ParityText(Parity), StopText(StopBits)); }
        }

        internal static string ParityText(Parity p)
        {
            // Space, and any out-of-range value, map to "S".
            switch (p) { case Parity.None: return "N"; case Parity.Odd: return "O"; case Parity.Even: return "E"; case Parity.Mark: return "M"; default: return "S"; }
        }
        internal static string StopText(StopBits s)
        {
            // StopBits.None, and any out-of-range value, map to "0".
            switch (s) { case StopBits.One: return "1"; case StopBits.Two: return "2"; case StopBits.OnePointFive: return "1.5"; default: return "0"; }
        }

        public override void Open()
        {
            if (IsOpen) return;
            Exception last = null;
            // Up to six attempts with 150 ms pauses between them. Each failed SerialPort is
            // disposed, and the last exception is kept for the final error.
            for (int i = 0; i < 6; i++)
            {
                SerialPort p = null;
                try
                {
                    p = new SerialPort(PortName, BaudRate, Parity, DataBits, StopBits);
                    p.Handshake = Handshake; p.DtrEnable = DtrEnable; p.RtsEnable = RtsEnable;
                    // A 200 ms read timeout lets ReadLoop wake up regularly to recheck _stop.
                    p.ReadTimeout = 200; p.WriteTimeout = 1000; p.Encoding = System.Text.Encoding.Default;
                    p.Open();
                    // _port is set before the thread starts, so ReadLoop sees the open port on its
                    // first pass.
                    _port = p; _stop = false;
                    _thread = new Thread(ReadLoop) { IsBackground = true, Name = "serial-" + PortName };
                    _thread.Start();
                    RaiseLog("串口已打开: " + Describe, false);
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    if (p != null) { try { p.Dispose(); } catch { } }
                    if (i + 1 < 6) Sleep(150);
                }
            }
            // All six attempts failed: the error is logged, then thrown as an IOException that
            // wraps the last failure.
            RaiseLog("打开串口失败: " + (last == null ? "未知原因" : last.Message), true);
            throw new System.IO.IOException("打开串口 " + PortName + " 失败: " + (last == null ? "" : last.Message), last);
        }

        private void ReadLoop()
        {
            byte[] buf = new byte[4096];
            while (!_stop)
            {
                // Local copy, because Close may set _port to null at any moment. A null or closed
                // port ends the loop.
                SerialPort p = _port;
                if (p == null || !p.IsOpen) break;
                int n;
                // A timeout only means no data arrived within 200 ms, so the loop goes back to
                // check _stop. Any other error ends the loop. If Close did not cause it, the error
                // is logged and the port closed, which makes IsOpen false.
                try { n = p.Read(buf, 0, buf.Length); }
                catch (TimeoutException) { continue; }
                catch (Exception ex)
                {
                    if (!_stop) { RaiseLog("串口读取失败，已关闭: " + ex.Message, true); try { p.Close(); } catch { } }
                    break;
                }
                if (n > 0)
                {
                    // Copies only the n bytes read, because buf is reused on the next pass.
                    byte[] d = new byte[n];
                    Array.Copy(buf, d, n);
                    RaiseReceived(d, PortName);
                }
            }
        }

        public override void Close()
        {
            // _stop is set first so the reader treats the read error that follows as a shutdown,
            // not a failure. Interlocked.Exchange then takes the port, so only one caller closes
            // and disposes it.
            _stop = true;
            SerialPort p = Interlocked.Exchange(ref _port, null);
            if (p != null)
            {
                try { p.DiscardInBuffer(); } catch { }
                try { p.DiscardOutBuffer(); } catch { }
                try { p.Close(); } catch { }
                try { p.Dispose(); } catch { }
            }
            Thread t = _thread;
            _thread = null;
            // Waits up to 1200 ms for the reader to exit before aborting it. Any exception here is
            // ignored.
            if (t != null) { try { if (!t.Join(1200)) t.Abort(); } catch { } }
            RaiseLog("串口已关闭: " + PortName, false);
        }

        /// <summary>
        /// Writes synchronously on the caller's thread and can block for up to the 1000 ms
        /// WriteTimeout. target is ignored, and the call throws when no port is open.
        /// </summary>
        public override int Send(byte[] data, int offset, int count, string target)
        {
            SerialPort p = _port;
            if (p == null || !p.IsOpen) throw new InvalidOperationException("串口未打开");
            p.Write(data, offset, count);
            _tx += count;
            return count;
        }
    }
}
