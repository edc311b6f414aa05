/*
 * Builds Modbus requests from the panel's fields, sends them through the owning session, and
 * matches replies to the last request built. TryBuild is the single path to a frame: it reads
 * function, slave, address and quantity, lets TryParseWritePayload supply write data, wraps the
 * PDU as RTU or TCP by the radio button, and records the function and slave that OnData compares
 * against. Send marks a request as outstanding and is driven both by the send button and by the
 * polling timer. Attach must run first, because Send does nothing without a parent and replies
 * arrive only through the parent's DataArrived event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CommStudio.Core;

namespace CommStudio.Ui
{
    /// <summary>
    /// Modbus 主站面板（RTU / TCP）：支持功能码 01~06/15/16/23，Data Start Adr + Quantity，
    /// 定时轮询，收到响应后按功能/从站匹配并解析。
    /// </summary>
    public partial class ModbusMasterView : UserControl
    {
        public ModbusMasterView()
        {
            InitializeComponent();
            FillFuncs();
            poll = new System.Windows.Threading.DispatcherTimer();
            // Polling passes false, so an invalid field does not raise a message box on every
            // tick.
            poll.Tick += (s, e) => Send(false);
            UpdateHint();
        }

        private SessionView parent;
        private readonly System.Windows.Threading.DispatcherTimer poll;
        /// <summary>
        /// Set by every successful TryBuild, including a preview from the build button. These
        /// fields therefore describe the most recently built frame, not necessarily the last one
        /// sent.
        /// </summary>
        private byte lastFunc;
        private byte lastSlave;
        /// <summary>
        /// True from a send until the first matching reply, so only one request at a time is
        /// tracked.
        /// </summary>
        private bool waiting;

        private void FillFuncs()
        {
            AddFunc(ModbusFunc.ReadCoils);
            AddFunc(ModbusFunc.ReadDiscrete);
            AddFunc(ModbusFunc.ReadHolding);
            AddFunc(ModbusFunc.ReadInput);
            AddFunc(ModbusFunc.WriteSingleCoil);
            AddFunc(ModbusFunc.WriteSingleReg);
            AddFunc(ModbusFunc.WriteMultipleCoils);
            AddFunc(ModbusFunc.WriteMultipleRegs);
            AddFunc(ModbusFunc.ReadWriteMultiple);
            // Index 2 is the third item added above, read holding registers.
            CmbFunc.SelectedIndex = 2; // 默认 03 读保持寄存器
        }

        private void AddFunc(byte f)
        {
            CmbFunc.Items.Add(new ComboBoxItem { Content = ModbusFunc.Name(f), Tag = f });
        }

        public void Attach(SessionView parent)
        {
            this.parent = parent;
            parent.DataArrived += OnData;
        }

        public void Collect(SessionConfig cfg)
        {
            cfg.MbTcp = RbTcp.IsChecked == true;
            // ParseU falls back to the given default when the text does not parse, so a blank
            // field saves as 1 here.
            cfg.MbSlave = (int)ParseU(TxtSlave.Text, 1);
            cfg.MbAddr = (int)ParseU(TxtAddr.Text, 0);
            cfg.MbCount = (int)ParseU(TxtCount.Text, 1);
            cfg.MbValue = TxtValue.Text;
            // The cast keeps only the low 16 bits of the parsed number.
            cfg.MbTid = (ushort)ParseU(TxtTid.Text, 1);
            ComboBoxItem it = CmbFunc.SelectedItem as ComboBoxItem;
            if (it != null && it.Tag is byte) cfg.MbFunc = (byte)it.Tag;
        }

        public void Apply(SessionConfig cfg)
        {
            RbTcp.IsChecked = cfg.MbTcp;
            RbRtu.IsChecked = !cfg.MbTcp;
            TxtSlave.Text = cfg.MbSlave.ToString(CultureInfo.InvariantCulture);
            TxtAddr.Text = cfg.MbAddr.ToString(CultureInfo.InvariantCulture);
            TxtCount.Text = cfg.MbCount.ToString(CultureInfo.InvariantCulture);
            TxtValue.Text = cfg.MbValue;
            TxtTid.Text = cfg.MbTid.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < CmbFunc.Items.Count; i++)
            {
                ComboBoxItem it = CmbFunc.Items[i] as ComboBoxItem;
                if (it != null && it.Tag is byte && (byte)it.Tag == cfg.MbFunc) { CmbFunc.SelectedIndex = i; break; }
            }
            UpdateHint();
        }

        private void FuncChanged(object sender, SelectionChangedEventArgs e) { UpdateHint(); }

        private void UpdateHint()
        {
            switch (CurrentFunc())
            {
                case ModbusFunc.WriteSingleCoil: TxtHint.Text = "值：0=OFF，非0=ON"; break;
                case ModbusFunc.WriteSingleReg: TxtHint.Text = "值：单个 16 位寄存器值（支持 0x 前缀）"; break;
                case ModbusFunc.WriteMultipleCoils: TxtHint.Text = "值：逗号分隔的 0/1，如 1,0,1,1"; break;
                case ModbusFunc.WriteMultipleRegs:
                case ModbusFunc.ReadWriteMultiple: TxtHint.Text = "值：逗号分隔的寄存器值，如 1,2,0x10"; break;
                default: TxtHint.Text = "数量：读取的线圈/寄存器个数（1~125）"; break;
            }
        }

        private byte CurrentFunc()
        {
            ComboBoxItem it = CmbFunc.SelectedItem as ComboBoxItem;
            // Falls back to read holding registers when nothing usable is selected.
            return it != null && it.Tag is byte ? (byte)it.Tag : ModbusFunc.ReadHolding;
        }

        private static uint ParseU(string s, uint def)
        {
            uint v;
            return FrameCodec.ParseNum(s, out v) ? v : def;
        }

        private void BuildClick(object sender, RoutedEventArgs e)
        {
            byte[] f;
            string err;
            if (!TryBuild(out f, out err))
            {
                MessageBox.Show(err, "构造失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ResultBox.AppendText("请求: " + ByteUtil.ToHex(f) + Environment.NewLine);
        }

        private void SendClick(object sender, RoutedEventArgs e) { Send(true); }

        private void PollChanged(object sender, RoutedEventArgs e)
        {
            // The interval is clamped to at least 20 ms, and unparsable text gives 1000 ms. For
            // example, "5" becomes 20 ms.
            int ms = (int)Math.Max(20u, ParseU(TxtPoll.Text, 1000));
            poll.Interval = TimeSpan.FromMilliseconds(ms);
            // The interval is set before enabling, so the timer starts with the new period.
            poll.IsEnabled = ChkPoll.IsChecked == true;
        }

        private void ClearClick(object sender, RoutedEventArgs e) { ResultBox.Clear(); }

        private bool TryBuild(out byte[] frame, out string err)
        {
            frame = null;
            err = "";
            byte func = CurrentFunc();
            // The byte cast keeps the low 8 bits, so an entry of 257 addresses slave 1.
            byte slave = (byte)ParseU(TxtSlave.Text, 1);
            ushort addr = (ushort)ParseU(TxtAddr.Text, 0);
            ushort count = (ushort)ParseU(TxtCount.Text, 1);

            byte[] extra = null;
            if (ModbusFunc.IsWrite(func))
            {
                // Write functions may replace count with a value taken from the payload.
                if (!TryParseWritePayload(func, ref count, out extra, out err)) return false;
            }

            byte[] pdu;
            // Exceptions from BuildRequest are turned into error text instead of escaping the
            // click handler.
            try { pdu = ModbusPdu.BuildRequest(func, addr, count, extra); }
            catch (Exception ex) { err = ex.Message; return false; }

            // The transaction ID is only read here. Send advances it after a frame has gone out.
            frame = RbTcp.IsChecked == true
                ? ModbusTcp.Wrap((ushort)ParseU(TxtTid.Text, 1), slave, pdu)
                : ModbusRtu.Wrap(slave, pdu);

            // 记录期望匹配参数
            this.lastFunc = func;
            this.lastSlave = slave;
            return true;
        }

        /// <summary>解析写类功能码的附加数据（Write Value）。</summary>
        private bool TryParseWritePayload(byte f, ref ushort count, out byte[] payload, out string err)
        {
            payload = null;
            err = "";
            string val = (TxtValue.Text ?? "").Trim();

            if (f == ModbusFunc.WriteSingleCoil)
            {
                uint v = ParseU(val, 0);
                payload = new byte[0];
                // Any non-zero entry becomes 0xFF00, so a value of 5 switches the coil on.
                count = v != 0 ? (ushort)0xFF00 : (ushort)0x0000; // 功能5 的数量字段即值本身
                return true;
            }
            if (f == ModbusFunc.WriteSingleReg)
            {
                payload = new byte[0];
                // The register value travels in the quantity field, truncated to 16 bits.
                count = (ushort)ParseU(val, 0); // 功能6 的数量字段即寄存器值
                return true;
            }
            if (f == ModbusFunc.WriteMultipleCoils)
            {
                // 15：逗号分隔 0/1
                List<bool> bits = new List<bool>();
                foreach (string tok in SplitList(val))
                {
                    uint v;
                    if (!FrameCodec.ParseNum(tok, out v)) { err = "线圈值「" + tok + "」不是合法数字"; return false; }
                    bits.Add(v != 0);
                }
                if (bits.Count == 0) { err = "请填写线圈值，如 1,0,1,1"; return false; }
                // Bits are packed lowest bit first into (n+7)/8 bytes. For example,
                // "1,0,1,1,0,0,0,0,1" gives 9 bits in 2 bytes, 0x0D then 0x01.
                byte[] packed = new byte[(bits.Count + 7) / 8];
                for (int i = 0; i < bits.Count; i++) if (bits[i]) packed[i >> 3] |= (byte)(1 << (i & 7));
                payload = packed;
                count = (ushort)bits.Count;
                return true;
            }
            // 16 / 23：逗号分隔的寄存器值（16 位）
            List<ushort> regs = new List<ushort>();
            foreach (string tok in SplitList(val))
            {
                uint v;
                if (!FrameCodec.ParseNum(tok, out v)) { err = "寄存器值「" + tok + "」不是合法数字"; return false; }
                regs.Add((ushort)v);
            }
            if (regs.Count == 0) { err = "请填写寄存器值，如 1,2,0x10"; return false; }
            byte[] buf = new byte[regs.Count * 2];
            // Each register is stored high byte first, so 0x1234 becomes 12 34.
            for (int i = 0; i < regs.Count; i++) { buf[2 * i] = (byte)(regs[i] >> 8); buf[2 * i + 1] = (byte)regs[i]; }
            payload = buf;
            return true;
        }

        private static string[] SplitList(string text)
        {
            List<string> list = new List<string>();
            // Empty items are dropped, so "1,,2" yields two values.
            foreach (string part in (text ?? "").Split(','))
            {
                string p = part.Trim();
                if (p.Length > 0) list.Add(p);
            }
            return list.ToArray();
        }

        private void Send(bool showError)
        {
            if (parent == null) return;
            byte[] frame;
            string err;
            if (!TryBuild(out frame, out err))
            {
                if (showError) MessageBox.Show(err, "构造失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Marked as outstanding before the bytes are handed to the session.
            waiting = true;
            ResultBox.AppendText("→ " + ByteUtil.ToHex(frame) + Environment.NewLine);
            parent.SendBytes(frame, null);
            // The ID is advanced only in TCP mode. Through the ushort cast, 65535 wraps to 0.
            if (RbTcp.IsChecked == true)
            {
                // 事务 ID 自动自增
                ushort tid = (ushort)(ParseU(TxtTid.Text, 1) + 1);
                TxtTid.Text = tid.ToString(CultureInfo.InvariantCulture);
            }
        }

        private void OnData(byte[] data, string remote)
        {
            // Data arriving while no request is outstanding is ignored, including unsolicited
            // frames.
            if (!waiting) return;
            // 按承载方式拆出 Modbus ADU
            byte slave;
            byte[] pdu;
            ushort tid;
            bool ok;
            // The current radio state picks the unwrapper, not the mode in which the request was
            // sent.
            if (RbTcp.IsChecked == true) ok = ModbusTcp.TryUnwrap(data, out tid, out slave, out pdu);
            else ok = ModbusRtu.TryUnwrap(data, out slave, out pdu);
            if (!ok) return;
            if (slave != lastSlave) return;                 // 不是目标从站的响应，忽略
            if (pdu.Length == 0) return;
            // 必须是上一条请求对应的功能码本身或其异常响应
            byte rf = pdu[0];
            // An exception reply sets the high bit of the function code. For example, a request
            // with 0x03 accepts either 0x03 or 0x83.
            if (rf != lastFunc && rf != (byte)(lastFunc | 0x80)) return;

            // Cleared so that later copies or extra frames are ignored until the next send.
            waiting = false;
            string line = "← " + ByteUtil.ToHex(data) + Environment.NewLine
                         + "   " + ModbusPdu.Explain(pdu, false);
            ResultBox.AppendText(line + Environment.NewLine);
            ResultBox.ScrollToEnd();
        }
    }
}
