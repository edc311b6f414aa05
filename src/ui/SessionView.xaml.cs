/*
 * Runs one communication session in a WPF control, over a serial port, a TCP client, a TCP server
 * or UDP as chosen by Cfg.Kind. The constructor loads Cfg into the controls, starts the timers and
 * attaches the Modbus master, Modbus slave and frame panes. Open builds an ILink from the
 * collected settings and subscribes to its events. Received chunks are posted to the UI thread,
 * optionally merged in OnRxChunk and FlushRxPending, then shown, counted and raised as DataArrived
 * by EmitRxFrame; HandleSlaveRequest is one subscriber of that event. Every send path ends in
 * SendBytes: the send box, the repeat timer, the send list, the context menu and outside callers.
 * The _closing flag, set by Shutdown, stops queued callbacks and the list timer from touching the
 * view afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommStudio.Core;

namespace CommStudio.Ui
{
    public partial class SessionView : UserControl
    {
        /// <summary>
        /// Raised by Status with each status message; when nothing is subscribed the message is
        /// dropped.
        /// </summary>
        public event Action<string> OnStatusChanged;
        /// <summary>收到数据后回调。</summary>
        public event Action<byte[], string> DataArrived;
        /// <summary>
        /// Settings for this session. CollectConfig writes the controls back into this same
        /// instance and returns it, so callers holding the reference see the updates.
        /// </summary>
        public SessionConfig Cfg;
        /// <summary>
        /// Built by UpdateTitle from the text in the controls, so it follows edits that have not
        /// yet been collected into Cfg.
        /// </summary>
        public string TitleText { get; private set; }
        /// <summary>底层链路累计发送字节。</summary>
        public long TxBytes => _link == null ? 0 : _link.TxBytes;
        /// <summary>底层链路累计接收字节。</summary>
        public long RxBytes => _link == null ? 0 : _link.RxBytes;
        /// <summary>
        /// Needs both a current link and that link reporting open. Close clears _link first, so
        /// this turns false as soon as closing starts.
        /// </summary>
        public bool IsOpen => _link != null && _link.IsOpen;

        /// <summary>
        /// Null while the session is closed. Open assigns it only after link.Open returns, so a
        /// failed open leaves the session closed.
        /// </summary>
        private ILink _link;
        /// <summary>
        /// Optional external header kept in sync by UpdateTitle; null until BindHeader is called.
        /// </summary>
        private TextBlock _header;
        /// <summary>
        /// Drives the repeat send of the send box. It has no useful interval until SyncTimers sets
        /// one, and it is enabled only while repeat is checked and the link is open.
        /// </summary>
        private readonly DispatcherTimer _sendTimer;
        /// <summary>
        /// Polls the send list every 50 ms from construction until Shutdown; ListTick does nothing
        /// while the link is closed.
        /// </summary>
        private readonly DispatcherTimer _listTimer;
        /// <summary>
        /// Frame counters count emitted frames after merging, not raw chunks; ClearView and
        /// ResetRxForTest reset them to zero.
        /// </summary>
        private long _rxFrames;
        private long _txFrames;
        /// <summary>
        /// Length of the most recent received and sent frame, shown by UpdateStat.
        /// </summary>
        private int _lastRxLen;
        private int _lastTxLen;
        /// <summary>正在关闭标记，避免关闭后仍回调。</summary>
        private bool _closing;

        // 接收合帧：同一次收到的一连串数据块合并成一帧再显示
        private readonly DispatcherTimer _rxMergeTimer;
        /// <summary>
        /// Bytes of the frame being merged. Bytes from only one remote are held at a time, because
        /// OnRxChunk flushes when the source changes.
        /// </summary>
        private readonly List<byte> _rxPending = new List<byte>();
        /// <summary>
        /// Time the first chunk of the pending frame arrived, used for the 500 ms cap in OnRxChunk.
        /// </summary>
        private DateTime _rxPendingStart;
        /// <summary>
        /// Remote of the pending bytes, handed to EmitRxFrame with the merged frame.
        /// </summary>
        private string _rxPendingRemote = "";

        /// <summary>
        /// Open log file; null while logging is off. SetupLogFile creates and disposes it.
        /// </summary>
        private StreamWriter _logWriter;
        /// <summary>
        /// Rows of the send list table, bound to SendList. CollectConfig copies them into
        /// Cfg.SendItems.
        /// </summary>
        private readonly ObservableCollection<SendItem> _sendItems = new ObservableCollection<SendItem>();
        /// <summary>
        /// Brushes for received and sent text, rebuilt by ApplyColors. Lines already shown keep the
        /// brush they were created with.
        /// </summary>
        private Brush _rxBrush;
        private Brush _txBrush;
        /// <summary>
        /// Grey used for lengths, timestamps, remotes and plain log lines. It is frozen so the one
        /// static instance can be shared by every session.
        /// </summary>
        private static readonly Brush DimBrush = Frozen(Color.FromRgb(0x8A, 0x8A, 0x8A));

        /// <summary>
        /// Falls back to a new SessionConfig when cfg is null. InitializeComponent must run before
        /// any control is touched, so the timers, combo fills and config load all come after it.
        /// </summary>
        public SessionView(SessionConfig cfg)
        {
            Cfg = cfg ?? new SessionConfig();
            InitializeComponent();

            // The interval is left unset here; SyncTimers sets it before the timer is enabled.
            _sendTimer = new DispatcherTimer();
            _sendTimer.Tick += SendTick;
            // Started at once; ListTick checks IsOpen itself, so it may tick while closed.
            _listTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _listTimer.Tick += ListTick;
            _listTimer.Start();
            // The merge interval is set on every received chunk in OnRxChunk, from the value in
            // the text box.
            _rxMergeTimer = new DispatcherTimer();
            _rxMergeTimer.Tick += RxMergeTick;

            // The controls are filled before LoadCfgToUi, so the baud, check and port combos
            // already have their items when the saved values are applied.
            SetupKind();
            FillBauds();
            FillCheckCombo();
            RefreshPorts(null, null);
            LoadCfgToUi();
            ApplyColors();

            // Because the collection is observable, the rows added below show up in the bound
            // list.
            SendList.ItemsSource = _sendItems;
            foreach (var it in Cfg.SendItems) _sendItems.Add(it);

            // Hands this session to the three panes before DataArrived is wired, so they are
            // attached before any frame can arrive.
            MbMaster.Attach(this);
            MbSlave.Attach(this);
            FramePane.Attach(this);
            // The session subscribes to its own event, so every emitted received frame reaches the
            // Modbus slave logic. That logic returns at once unless the slave pane is enabled.
            DataArrived += HandleSlaveRequest;
            UpdateTitle();
            UpdateStat();
        }

        /// <summary>
        /// Shows the current title right away; later calls to UpdateTitle keep the header current.
        /// </summary>
        public void BindHeader(TextBlock tb) { _header = tb; if (_header != null) _header.Text = TitleText; }

        /// <summary>
        /// For the four known kinds exactly one panel is visible. Any other Kind hides all four,
        /// although Open would treat it as UDP.
        /// </summary>
        private void SetupKind()
        {
            PanelSerial.Visibility = Cfg.Kind == "Serial" ? Visibility.Visible : Visibility.Collapsed;
            PanelTcpClient.Visibility = Cfg.Kind == "TcpClient" ? Visibility.Visible : Visibility.Collapsed;
            PanelTcpServer.Visibility = Cfg.Kind == "TcpServer" ? Visibility.Visible : Visibility.Collapsed;
            PanelUdp.Visibility = Cfg.Kind == "Udp" ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FillBauds()
        {
            // Adds the standard rates in ascending order as text items. A custom rate typed into
            // the box is accepted by CollectConfig if it parses as an integer.
            foreach (var b in ConstArrays.Tokens("1200 2400 4800 9600 19200 38400 57600 115200 230400 460800 921600"))
                CmbBaud.Items.Add(b);
        }

        private void FillCheckCombo()
        {
            CmbAppendCheck.Items.Clear();
            // Index 0 is selected by default. ApplyAppendCheck appends nothing when the selected
            // spec is null or has SizeInBytes of 0 or less.
            foreach (CheckSpec c in CheckFactory.All(true)) CmbAppendCheck.Items.Add(c);
            CmbAppendCheck.SelectedIndex = 0;
        }

        private void LoadCfgToUi()
        {
            // The port name is normalized the same way in CollectConfig, Open and RefreshPorts, so
            // all of them compare the same form.
            CmbPort.Text = SerialPorts.NormalizePortName(Cfg.PortName);
            CmbBaud.Text = Cfg.BaudRate.ToString(CultureInfo.InvariantCulture);
            // Maps data bits to an index: 8 to 0, 7 to 1, 6 to 2, 5 to 3. Any other value, such as
            // 9, falls to index 0 and reads back as 8. CollectConfig applies the reverse mapping.
            CmbDataBits.SelectedIndex = Cfg.DataBits == 7 ? 1 : Cfg.DataBits == 6 ? 2 : Cfg.DataBits == 5 ? 3 : 0;
            // These indices are cast straight to the System.IO.Ports Parity, StopBits and
            // Handshake enums in Open, so the combo item order must match the enum values (for
            // Parity: None 0, Odd 1, Even 2, Mark 3, Space 4).
            CmbParity.SelectedIndex = Cfg.Parity;
            CmbStop.SelectedIndex = Cfg.StopBits;
            CmbFlow.SelectedIndex = Cfg.Handshake;
            ChkDtr.IsChecked = Cfg.Dtr; ChkRts.IsChecked = Cfg.Rts;

            TxtHost.Text = Cfg.Host;
            TxtPort.Text = Cfg.Port.ToString(CultureInfo.InvariantCulture);
            // Cfg.LocalPort feeds both the TCP client and the UDP field; CollectConfig reads it
            // back from whichever field matches Kind.
            TxtLocalPort.Text = Cfg.LocalPort.ToString(CultureInfo.InvariantCulture);
            ChkAutoRe.IsChecked = Cfg.AutoReconnect;

            TxtListen.Text = Cfg.ListenPort.ToString(CultureInfo.InvariantCulture);

            TxtUdpLocal.Text = Cfg.LocalPort.ToString(CultureInfo.InvariantCulture);
            TxtUdpRemote.Text = Cfg.RemoteHost;
            TxtUdpRemotePort.Text = Cfg.RemotePort.ToString(CultureInfo.InvariantCulture);
            ChkBroadcast.IsChecked = Cfg.Broadcast;
            TxtMulticast.Text = Cfg.Multicast;

            ChkHexView.IsChecked = Cfg.HexDisplay;
            ChkTime.IsChecked = Cfg.ShowTime;
            ChkAutoScroll.IsChecked = Cfg.AutoScroll;
            ChkHexSend.IsChecked = Cfg.HexSend;
            ChkShowLen.IsChecked = Cfg.ShowFrameLen;
            ChkShowSent.IsChecked = Cfg.ShowSentData;
            ChkMerge.IsChecked = Cfg.MergeRx;
            // A stored MergeMs of zero or less is shown as 30.
            TxtMergeMs.Text = (Cfg.MergeMs > 0 ? Cfg.MergeMs : 30).ToString(CultureInfo.InvariantCulture);
            SendBox.Text = Cfg.SendText;
            TxtInterval.Text = Cfg.SendInterval.ToString(CultureInfo.InvariantCulture);
            // Clamps the stored line-ending index to 0..3, so 7 shows as 3 and -1 shows as 0.
            CmbEol.SelectedIndex = Cfg.SendEol < 0 ? 0 : (Cfg.SendEol > 3 ? 3 : Cfg.SendEol);

            // The panes load their own settings from the same Cfg after this control's fields are
            // set.
            MbMaster.Apply(Cfg);
            MbSlave.Apply(Cfg);
            FramePane.Apply(Cfg);
        }

        /// <summary>把某行 HEX 内容填进发送框并切到 HEX 模式。</summary>
        public void CopyToSendBox(string hex)
        {
            SendBox.Text = hex;
            ChkHexSend.IsChecked = true;
        }

        /// <summary>
        /// Mutates and returns the same Cfg instance. Numeric text that fails to parse keeps the
        /// previous value, except SendInterval, which falls back to 1000, and MergeMs, which falls
        /// back to 30.
        /// </summary>
        public SessionConfig CollectConfig()
        {
            Cfg.PortName = SerialPorts.NormalizePortName(CmbPort.Text);
            int v; if (int.TryParse(CmbBaud.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) Cfg.BaudRate = v;
            // Reverse of the mapping in LoadCfgToUi. No selection (-1) maps to 8 data bits.
            Cfg.DataBits = CmbDataBits.SelectedIndex == 1 ? 7 : CmbDataBits.SelectedIndex == 2 ? 6 : CmbDataBits.SelectedIndex == 3 ? 5 : 8;
            Cfg.Parity = CmbParity.SelectedIndex;
            Cfg.StopBits = CmbStop.SelectedIndex;
            Cfg.Handshake = CmbFlow.SelectedIndex;
            Cfg.Dtr = ChkDtr.IsChecked == true; Cfg.Rts = ChkRts.IsChecked == true;

            Cfg.Host = TxtHost.Text;
            Cfg.Port = ParseInt(TxtPort.Text, Cfg.Port);
            // UDP and TCP client each show their own local-port box, but both write the single
            // Cfg.LocalPort.
            Cfg.LocalPort = ParseInt(Cfg.Kind == "Udp" ? TxtUdpLocal.Text : TxtLocalPort.Text, Cfg.LocalPort);
            Cfg.AutoReconnect = ChkAutoRe.IsChecked == true;
            Cfg.ListenPort = ParseInt(TxtListen.Text, Cfg.ListenPort);
            Cfg.RemoteHost = TxtUdpRemote.Text;
            Cfg.RemotePort = ParseInt(TxtUdpRemotePort.Text, Cfg.RemotePort);
            Cfg.Broadcast = ChkBroadcast.IsChecked == true;
            Cfg.Multicast = TxtMulticast.Text;

            Cfg.HexDisplay = ChkHexView.IsChecked == true;
            Cfg.ShowTime = ChkTime.IsChecked == true;
            Cfg.AutoScroll = ChkAutoScroll.IsChecked == true;
            Cfg.HexSend = ChkHexSend.IsChecked == true;
            Cfg.SendText = SendBox.Text;
            Cfg.SendInterval = ParseInt(TxtInterval.Text, 1000);
            Cfg.SendEol = CmbEol.SelectedIndex;
            Cfg.MergeRx = ChkMerge.IsChecked == true;
            Cfg.MergeMs = ParseInt(TxtMergeMs.Text, 30);
            Cfg.ShowFrameLen = ChkShowLen.IsChecked == true;
            Cfg.ShowSentData = ChkShowSent.IsChecked == true;

            // A new list, so later edits to the table do not change Cfg.SendItems. The SendItem
            // objects themselves are shared.
            Cfg.SendItems = new List<SendItem>(_sendItems);

            MbMaster.Collect(Cfg);
            MbSlave.Collect(Cfg);
            FramePane.Collect(Cfg);
            return Cfg;
        }

        /// <summary>
        /// Parses with the invariant culture. Integer style allows surrounding spaces and a sign,
        /// so " 12 " gives 12, while "1,000" or "abc" give def.
        /// </summary>
        private static int ParseInt(string s, int def)
        { int v; return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def; }

        /// <summary>
        /// Uses the live control text rather than Cfg, so the title follows the port or host being
        /// edited before it is saved.
        /// </summary>
        private void UpdateTitle()
        {
            switch (Cfg.Kind)
            {
                case "Serial": TitleText = "串口 " + CmbPort.Text; break;
                case "TcpClient": TitleText = "TCP→ " + TxtHost.Text + ":" + TxtPort.Text; break;
                case "TcpServer": TitleText = "TCP服务端 :" + TxtListen.Text; break;
                case "Udp": TitleText = "UDP :" + TxtUdpLocal.Text; break;
                default: TitleText = "会话"; break;
            }
            if (_header != null) _header.Text = TitleText;
        }

        /// <summary>
        /// Builds a frozen solid brush. A frozen brush cannot change and can be shared freely.
        /// </summary>
        private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        /// <summary>
        /// An unparsable stored colour falls back to the default green for received data and pink
        /// for sent data. The chips are null-checked because this can run before they exist.
        /// </summary>
        private void ApplyColors()
        {
            Color c;
            if (!ColorPickerWindow.TryParseColor(Cfg.RxColor, out c)) c = Color.FromRgb(0x5C, 0xD6, 0x5C);
            _rxBrush = Frozen(c);
            if (!ColorPickerWindow.TryParseColor(Cfg.TxColor, out c)) c = Color.FromRgb(0xFF, 0x79, 0xC6);
            _txBrush = Frozen(c);
            if (ChipRx != null) ChipRx.Background = _rxBrush;
            if (ChipTx != null) ChipTx.Background = _txBrush;
        }

        /// <summary>
        /// A null result from the picker means cancelled, and nothing changes. Otherwise the colour
        /// is saved as hex and the brushes are rebuilt; only lines added afterwards use the new
        /// colour.
        /// </summary>
        private void PickRxColor(object sender, RoutedEventArgs e)
        {
            Color cur;
            if (!ColorPickerWindow.TryParseColor(Cfg.RxColor, out cur)) cur = Color.FromRgb(0x5C, 0xD6, 0x5C);
            var c = ColorPickerWindow.Pick(Window.GetWindow(this), cur, "接收数据的颜色（默认绿色）");
            if (c == null) return;
            Cfg.RxColor = ColorPickerWindow.ToHex(c.Value);
            ApplyColors();
            Status("接收色已改为 " + Cfg.RxColor);
        }

        private void PickTxColor(object sender, RoutedEventArgs e)
        {
            Color cur;
            if (!ColorPickerWindow.TryParseColor(Cfg.TxColor, out cur)) cur = Color.FromRgb(0xFF, 0x79, 0xC6);
            var c = ColorPickerWindow.Pick(Window.GetWindow(this), cur, "发送数据的颜色（默认粉色）");
            if (c == null) return;
            Cfg.TxColor = ColorPickerWindow.ToHex(c.Value);
            ApplyColors();
            Status("发送色已改为 " + Cfg.TxColor);
        }

        // ------------------------------------------------------- open/close
        private void ToggleOpen(object sender, RoutedEventArgs e)
        {
            // Acts as both the open and the close button of every connection panel.
            if (IsOpen) Close(); else Open();
        }
        /// <summary>
        /// Collects the settings first, so the link uses what is on screen. Event handlers are
        /// attached before link.Open, so events raised during opening are handled. _link is
        /// assigned after Open succeeds.
        /// </summary>
        private void Open()
        {
            try
            {
                CollectConfig();
                ILink link;
                // Any Kind other than the three named cases opens a UDP link.
                switch (Cfg.Kind)
                {
                    case "Serial":
                        link = new SerialLink
                        {
                            PortName = SerialPorts.NormalizePortName(Cfg.PortName),
                            BaudRate = Cfg.BaudRate,
                            DataBits = Cfg.DataBits,
                            Parity = (Parity)Cfg.Parity,
                            StopBits = (StopBits)Cfg.StopBits,
                            Handshake = (Handshake)Cfg.Handshake,
                            DtrEnable = Cfg.Dtr,
                            RtsEnable = Cfg.Rts
                        };
                        break;
                    case "TcpClient":
                        link = new TcpClientLink
                        {
                            Host = Cfg.Host,
                            Port = Cfg.Port,
                            LocalPort = Cfg.LocalPort,
                            AutoReconnect = Cfg.AutoReconnect
                        };
                        break;
                    case "TcpServer":
                        link = new TcpServerLink { ListenPort = Cfg.ListenPort };
                        break;
                    default:
                        link = new UdpLink
                        {
                            LocalPort = Cfg.LocalPort,
                            RemoteHost = Cfg.RemoteHost,
                            RemotePort = Cfg.RemotePort,
                            Broadcast = Cfg.Broadcast,
                            MulticastGroup = Cfg.Multicast
                        };
                        break;
                }
                link.Received += LinkReceived;
                link.Logged += LinkLogged;
                link.ClientsChanged += LinkClients;
                link.Open();
                _link = link;
                UpdateLed(true);
                UpdateTitle();
                SetOpenButtonText();
                // Runs after _link is set, so IsOpen is true and the repeat timer can be enabled.
                SyncTimers();
                Status("已打开: " + link.Describe);
            }
            catch (Exception ex)
            {
                string extra = "";
                // For serial failures the message also lists the port actually tried and the ports
                // the system reports. An enumeration failure here is swallowed, so the original
                // error is still shown.
                if (Cfg.Kind == "Serial")
                {
                    string want = SerialPorts.NormalizePortName(CmbPort.Text);
                    StringBuilder avail = new StringBuilder();
                    try
                    {
                        foreach (PortInfo info in SerialPorts.List())
                        {
                            if (avail.Length > 0) avail.Append(", ");
                            avail.Append(info.Name);
                        }
                    }
                    catch { }
                    extra = Environment.NewLine + Environment.NewLine +
                        "实际尝试打开: " + (want.Length == 0 ? "(空)" : want) + Environment.NewLine +
                        "系统当前可用: " + (avail.Length == 0 ? "(无)" : avail.ToString()) + Environment.NewLine +
                        "若端口被其它软件占用，请先关闭那边的连接。";
                }
                Status("打开失败: " + ex.Message);
                MessageBox.Show(ex.Message + extra, "打开失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// _link is cleared before anything else, so IsOpen, SendBytes and ListTick treat the
        /// session as closed right away. Handlers are detached before link.Close, so no further
        /// callbacks come from this link. Errors while closing are ignored, so the LED, button and
        /// timers are always reset.
        /// </summary>
        private void Close()
        {
            ILink link = _link;
            _link = null;
            if (link != null)
            {
                try
                {
                    link.Received -= LinkReceived;
                    link.Logged -= LinkLogged;
                    link.ClientsChanged -= LinkClients;
                    link.Close();
                }
                catch { }
            }
            UpdateLed(false);
            SetOpenButtonText();
            SyncTimers();
            Status("已关闭");
        }
        /// <summary>
        /// Reads IsOpen, so it must run after _link has been updated, as Open and Close both do.
        /// </summary>
        private void SetOpenButtonText()
        {
            bool open = IsOpen;
            switch (Cfg.Kind)
            {
                case "Serial": BtnOpenSerial.Content = open ? "关闭串口" : "打开串口"; break;
                case "TcpClient": BtnOpenTcpC.Content = open ? "断开" : "连接"; break;
                case "TcpServer": BtnOpenTcpS.Content = open ? "停止监听" : "启动监听"; break;
                default: BtnOpenUdp.Content = open ? "关闭" : "打开"; break;
            }
        }
        private void UpdateLed(bool on)
        {
            // The "Ok" brush is looked up from resources on every call; FindResource throws if it
            // cannot be found.
            Brush b = on ? (Brush)FindResource("Ok") : Brushes.Gray;
            switch (Cfg.Kind)
            {
                case "Serial": LedSerial.Fill = b; break;
                case "TcpClient": LedTcpC.Fill = b; break;
                case "TcpServer": LedTcpS.Fill = b; break;
                default: LedUdp.Fill = b; break;
            }
        }
        /// <summary>
        /// Guards against the handler firing before CmbPort has been assigned.
        /// </summary>
        private void PortSelected(object sender, SelectionChangedEventArgs e)
        {
            if (CmbPort == null) return;
            UpdatePortDesc();
            UpdateTitle();
        }

        /// <summary>更新下拉框旁边的备注文字，并把完整信息放进 tooltip。</summary>
        private void UpdatePortDesc()
        {
            // Looks up the normalized name in _portDescs. An empty or unknown name gives an empty
            // description, and the tooltip then shows just the port name.
            string p = CmbPort == null ? "" : SerialPorts.NormalizePortName(CmbPort.Text);
            string desc;
            if (p.Length == 0 || !_portDescs.TryGetValue(p, out desc)) desc = "";
            TxtPortDesc.Text = desc;
            CmbPort.ToolTip = desc.Length == 0 ? p : p + " - " + desc;
        }

        /// <summary>
        /// Filled by RefreshPorts. The key comparison ignores case, so "com3" finds "COM3".
        /// </summary>
        private readonly Dictionary<string, string> _portDescs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>重新枚举串口（带备注），并尽量保留当前已选中的端口。</summary>
        private void RefreshPorts(object sender, RoutedEventArgs e)
        {
            // Remembers the current port before clearing the items. If it is found again
            // (case-insensitively) it is reselected; otherwise its text is put back, so a typed or
            // vanished port name is not lost. On an enumeration failure the list stays empty and
            // the error goes to the status.
            string current = SerialPorts.NormalizePortName(CmbPort.Text);
            CmbPort.Items.Clear();
            _portDescs.Clear();
            int selIdx = -1;
            int idx = 0;
            try
            {
                foreach (PortInfo info in SerialPorts.List())
                {
                    CmbPort.Items.Add(info.Name);
                    _portDescs[info.Name] = info.Desc;
                    if (string.Equals(info.Name, current, StringComparison.OrdinalIgnoreCase)) selIdx = idx;
                    idx++;
                }
            }
            catch (Exception ex)
            {
                Status("串口枚举失败: " + ex.Message);
            }
            if (selIdx >= 0) CmbPort.SelectedIndex = selIdx;
            else CmbPort.Text = current;
            UpdatePortDesc();
            UpdateTitle();
        }

        // ------------------------------------------------------- rx / tx
        private void LinkReceived(object sender, LinkDataEventArgs e)
        {
            // Copies the data so the queued action owns its bytes even if the link reuses e.Data.
            // This handler may run off the UI thread, so the work is posted to the dispatcher.
            byte[] data = (byte[])e.Data.Clone();
            string remote = e.Remote;
            // 异步投递到 UI 线程，不等待
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => { if (!_closing) OnRxChunk(data, remote); }));
        }

        /// <summary>收到一块数据。合帧开启时把 merge 毫秒窗口内同一来源到达的块合并成一帧再显示/上报，
        /// 这样多次串口读取的分片能被还原成同一次发出的应答。</summary>
        private void OnRxChunk(byte[] data, string remote)
        {
            // With merging off, each chunk becomes its own frame.
            if (ChkMerge.IsChecked != true) { EmitRxFrame(data, remote); return; }
            // A chunk from another remote first releases the pending frame, so frames never mix
            // sources.
            if (_rxPending.Count > 0 && remote != _rxPendingRemote) FlushRxPending();   // 换了来源：先交出上一来源的帧
            // The first chunk of a frame sets the start time and the owning remote.
            if (_rxPending.Count == 0) { _rxPendingStart = DateTime.Now; _rxPendingRemote = remote; }
            _rxPending.AddRange(data);
            // Caps a frame at more than 4096 bytes or 500 ms since its first chunk. Example:
            // chunks every 10 ms with a 30 ms window would keep restarting the timer forever;
            // after 500 ms the frame is released anyway.
            if (_rxPending.Count > 4096 || (DateTime.Now - _rxPendingStart).TotalMilliseconds > 500)
            { FlushRxPending(); return; }
            // The window is read from the text box on every chunk and clamped to 5..2000 ms; "abc"
            // gives 30 and 1 gives 5.
            int ms = ParseInt(TxtMergeMs.Text, 30);
            if (ms < 5) ms = 5;
            if (ms > 2000) ms = 2000;
            // Restarting the timer makes the window a quiet period after the last chunk. Example:
            // chunks at 0, 12 and 20 ms with a 30 ms window flush at about 50 ms as one frame.
            _rxMergeTimer.Stop();
            _rxMergeTimer.Interval = TimeSpan.FromMilliseconds(ms);
            _rxMergeTimer.Start();
        }
        /// <summary>
        /// Stopping first makes each quiet period flush exactly once.
        /// </summary>
        private void RxMergeTick(object sender, EventArgs e) { _rxMergeTimer.Stop(); FlushRxPending(); }
        /// <summary>
        /// Copies and clears the buffer before emitting, so a subscriber that sends a reply, such
        /// as the slave handler, starts from an empty buffer. An empty buffer is a no-op.
        /// </summary>
        private void FlushRxPending()
        {
            if (_rxPending.Count == 0) return;
            byte[] merged = _rxPending.ToArray();
            string rem = _rxPendingRemote;
            _rxPending.Clear();
            EmitRxFrame(merged, rem);
        }
        /// <summary>
        /// The frame is counted and DataArrived is raised even when AppendData skips display
        /// because of pause. All subscribers are called inside a single try, so an exception in one
        /// stops later subscribers for that frame.
        /// </summary>
        private void EmitRxFrame(byte[] data, string remote)
        {
            _rxFrames++;
            _lastRxLen = data.Length;
            AppendData(false, data, remote);
            UpdateStat();
            var cb = DataArrived;
            if (cb != null) { try { cb(data, remote); } catch { } }
        }

        /// <summary>链路层内部事件（客户端上下线、UDP 收发异常等），写进收发窗口便于排查。</summary>
        private void LinkLogged(object sender, LinkLogEventArgs e)
        {
            // The message fields are copied before posting, so the queued action does not hold on
            // to the event args.
            string msg = e.Message; bool err = e.IsError;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => { if (!_closing) AppendPlain((err ? "[错误] " : "[信息] ") + msg); }));
        }

        private void LinkClients(object sender, LinkClientsEventArgs e)
        {
            // The client list is copied here, in the thread that raised the event, before it is
            // posted.
            List<string> list = new List<string>(e.Clients);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                if (_closing) return;
                // The list is rebuilt with the broadcast entry at index 0, and the selection is
                // reset to broadcast on every change.
                CmbClients.Items.Clear();
                CmbClients.Items.Add(new ComboBoxItem { Content = "(广播全部)" });
                foreach (string c in list)
                    CmbClients.Items.Add(new ComboBoxItem { Content = c });
                CmbClients.SelectedIndex = 0;
                TxtClientCount.Text = "客户端 " + list.Count.ToString(CultureInfo.InvariantCulture);
            }));
        }

        /// <summary>外部（Modbus/报文）发送口。target 为空走当前目标。</summary>
        public bool SendBytes(byte[] data, string target)
        {
            // Null or empty data returns false without a status message. _link is read once into a
            // local, so a concurrent Close cannot null it between the check and the send.
            if (data == null || data.Length == 0) return false;
            ILink link = _link;
            if (link == null || !link.IsOpen) { Status("未连接，无法发送"); return false; }
            // An empty target is resolved by CurrentTarget, for example the client picked in the
            // TCP server combo.
            if (string.IsNullOrEmpty(target)) target = CurrentTarget();
            try
            {
                link.Send(data, 0, data.Length, target);
                // Counters and the echo are updated only after Send returns without throwing.
                _txFrames++;
                _lastTxLen = data.Length;
                if (ChkShowSent.IsChecked == true) AppendData(true, data, target);
                UpdateStat();
                return true;
            }
            catch (Exception ex)
            {
                Status("发送失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// For a TCP server this returns the selected client text, or "" for the broadcast entry or
        /// no selection. Other kinds return Cfg.Target, or "" when it is null.
        /// </summary>
        private string CurrentTarget()
        {
            if (Cfg.Kind == "TcpServer")
            {
                ComboBoxItem it = CmbClients.SelectedItem as ComboBoxItem;
                if (it != null)
                {
                    string s = it.Content as string;
                    if (!string.IsNullOrEmpty(s) && s != "(广播全部)") return s;
                }
                return "";
            }
            return Cfg.Target ?? "";
        }

        /// <summary>
        /// Sent data is shown only with "show sent" checked, and received data is dropped while
        /// pause is checked. Dropped lines are not written to the log either, because logging
        /// happens at the end of this method. The line layout is [length] time [remote] body.
        /// </summary>
        private void AppendData(bool isTx, byte[] data, string remote)
        {
            if (isTx && ChkShowSent.IsChecked != true) return;
            if (!isTx && ChkPause.IsChecked == true) return;

            Paragraph p = new Paragraph();
            p.Margin = new Thickness(0);

            if (ChkShowLen.IsChecked == true)
                p.Inlines.Add(new Run("[" + data.Length.ToString(CultureInfo.InvariantCulture) + "] ") { Foreground = DimBrush });

            StringBuilder head = new StringBuilder();
            if (ChkTime.IsChecked == true) head.Append(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(' ');
            if (!string.IsNullOrEmpty(remote)) head.Append('[').Append(remote).Append("] ");
            if (head.Length > 0) p.Inlines.Add(new Run(head.ToString()) { Foreground = DimBrush });

            string body;
            // Reads Cfg.HexDisplay, which OptChanged keeps current. The hex form is "hex
            // |ascii|"; ExtractHex removes the |...| part when a line is resent.
            if (Cfg.HexDisplay) body = ByteUtil.ToHex(data) + "   |" + ByteUtil.ToAscii(data) + "|";
            else body = CurrentEncoding().GetString(data);
            p.Inlines.Add(new Run(body) { Foreground = isTx ? _txBrush : _rxBrush });

            // A failure while adding or trimming is ignored; the line is still logged.
            try { ViewBox.Document.Blocks.Add(p); TrimDocument(); } catch { }
            if (Cfg.AutoScroll) ViewBox.ScrollToEnd();
            // The logged text is the full paragraph, including its length, time and remote prefix.
            WriteLogLine(ParagraphText(p));
        }

        /// <summary>
        /// TextRange text ends with a paragraph break, which is trimmed so each log line is written
        /// once.
        /// </summary>
        private static string ParagraphText(Paragraph p)
        {
            return new TextRange(p.ContentStart, p.ContentEnd).Text.TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Status-style lines are always shown in grey and are not affected by pause.
        /// </summary>
        private void AppendPlain(string line)
        {
            Paragraph p = new Paragraph(new Run(line) { Foreground = DimBrush });
            p.Margin = new Thickness(0);
            ViewBox.Document.Blocks.Add(p);
            TrimDocument();
            if (Cfg.AutoScroll) ViewBox.ScrollToEnd();
            WriteLogLine(line);
        }

        /// <summary>
        /// Above 2000 blocks the oldest 500 are removed, so 2001 blocks become 1501. The blocks are
        /// gathered first because removing them while following NextBlock would break the walk.
        /// </summary>
        private void TrimDocument()
        {
            var blocks = ViewBox.Document.Blocks;
            if (blocks.Count <= 2000) return;
            List<Block> old = new List<Block>();
            Block b = blocks.FirstBlock;
            for (int i = 0; i < 500 && b != null; i++, b = b.NextBlock) old.Add(b);
            foreach (Block ob in old) blocks.Remove(ob);
        }

        /// <summary>
        /// Adds its own timestamp only when the on-screen time is off, because otherwise the
        /// paragraph text already starts with one. Write errors are ignored.
        /// </summary>
        private void WriteLogLine(string line)
        {
            if (_logWriter == null) return;
            try
            {
                string t = ChkTime.IsChecked == true ? "" : DateTime.Now.ToString("HH:mm:ss.fff ", CultureInfo.InvariantCulture);
                _logWriter.WriteLine(t + line);
            }
            catch { }
        }

        private string DocumentText()
        {
            return new TextRange(ViewBox.Document.ContentStart, ViewBox.Document.ContentEnd).Text;
        }

        /// <summary>
        /// Byte totals come from the link, so they show 0 once _link is cleared on Close; the frame
        /// counts stay.
        /// </summary>
        private void UpdateStat()
        {
            ILink link = _link;
            long tb = link == null ? 0 : link.TxBytes;
            long rb = link == null ? 0 : link.RxBytes;
            TxtStat.Text = string.Format(CultureInfo.InvariantCulture,
                "帧 RX {0} / TX {1}   末帧长度 RX {2}B / TX {3}B   字节 ↑{4} ↓{5}",
                _rxFrames, _txFrames, _lastRxLen, _lastTxLen, tb, rb);
        }

        // ------------------------------------------------------- dataview ops
        private void ClearView(object sender, RoutedEventArgs e)
        {
            // Resets the frame counters but not the byte totals, which belong to the link.
            ViewBox.Document.Blocks.Clear(); _rxFrames = 0; _txFrames = 0; _lastRxLen = 0; _lastTxLen = 0; UpdateStat();
        }
        private void SaveView(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
            { Filter = "文本文件|*.txt|所有文件|*.*", FileName = "comm_log.txt" };
            if (dlg.ShowDialog() != true) return;
            // Saves the text currently shown as UTF-8; lines already trimmed from the view are not
            // included.
            try { File.WriteAllText(dlg.FileName, DocumentText(), Encoding.UTF8); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        private void SendFromFile(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog { Filter = "所有文件|*.*" };
            if (dlg.ShowDialog() != true) return;
            // Sends the whole file as one frame of raw bytes, with no line ending or check
            // appended. An empty file makes SendBytes return false without any message.
            try { SendBytes(File.ReadAllBytes(dlg.FileName), null); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "发送失败", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        // ------------------------------------------------------- context menu
        private void CtxCopy(object sender, RoutedEventArgs e)
        { try { if (!ViewBox.Selection.IsEmpty) Clipboard.SetText(ViewBox.Selection.Text); } catch { } }
        /// <summary>
        /// Takes the hex bytes from the selected text and sends them raw, with no line ending or
        /// check appended.
        /// </summary>
        private void CtxResend(object sender, RoutedEventArgs e)
        {
            string hex = ExtractHex(ViewBox.Selection.Text);
            if (hex.Length == 0) { Status("选中内容里没找到十六进制数据"); return; }
            byte[] b;
            if (!ByteUtil.TryParseHex(hex, out b)) { Status("解析十六进制失败"); return; }
            if (SendBytes(b, null)) Status("已重发选中帧（" + b.Length + " 字节）");
        }
        /// <summary>
        /// Puts the extracted bytes into the send box in hex mode without sending them.
        /// </summary>
        private void CtxToSend(object sender, RoutedEventArgs e)
        {
            string hex = ExtractHex(ViewBox.Selection.Text);
            if (hex.Length == 0) { Status("选中内容里没找到十六进制数据"); return; }
            SendBox.Text = hex;
            ChkHexSend.IsChecked = true;
        }
        private void CtxClear(object sender, RoutedEventArgs e) { ClearView(null, null); }
        private void CtxSave(object sender, RoutedEventArgs e) { SaveView(null, null); }

        /// <summary>
        /// Applied in this order by ExtractHex to remove brackets, timestamps and the ASCII column
        /// before bytes are taken.
        /// </summary>
        private static readonly Regex ReBracket = new Regex(@"\[[^\]]*\]", RegexOptions.Compiled);
        private static readonly Regex ReTime = new Regex(@"\d{1,2}:\d{2}:\d{2}(\.\d+)?", RegexOptions.Compiled);
        private static readonly Regex ReAscii = new Regex(@"\|[^|]*\|", RegexOptions.Compiled);
        /// <summary>
        /// Matches exactly two hex digits not touching a third, so "ABCD" gives nothing and "0x1F"
        /// gives 1F.
        /// </summary>
        private static readonly Regex ReHexByte = new Regex(@"(?<![0-9A-Fa-f])[0-9A-Fa-f]{2}(?![0-9A-Fa-f])", RegexOptions.Compiled);

        /// <summary>
        /// Example: "[5] 12:00:01.123 [COM3] 01 03 02 00 0A   |.....|" loses "[5]" and "[COM3]",
        /// then the time, then the ASCII column, leaving "01 03 02 00 0A". Removing the time first
        /// keeps 12, 00 and 01 out of the result. In text view a word such as "be" would still be
        /// read as a byte.
        /// </summary>
        public static string ExtractHex(string line)
        {
            if (string.IsNullOrEmpty(line)) return "";
            string clean = ReBracket.Replace(line, " ");
            clean = ReTime.Replace(clean, " ");
            clean = ReAscii.Replace(clean, " ");
            StringBuilder sb = new StringBuilder();
            foreach (Match m in ReHexByte.Matches(clean)) sb.Append(m.Value).Append(' ');
            return sb.ToString().Trim();
        }

        // ------------------------------------------------------- send control
        private void SendBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter sends and is marked handled, so no newline is typed into the box; plain
            // Enter is left alone.
            if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            { e.Handled = true; SendClick(null, null); }
        }

        /// <summary>
        /// An invalid entry shows both a status and a dialog. The text is added to history whenever
        /// it builds, whether or not the send succeeds.
        /// </summary>
        private void SendClick(object sender, RoutedEventArgs e)
        {
            byte[] data; string err;
            if (!BuildSendBytes(SendBox.Text, ChkHexSend.IsChecked == true, out data, out err))
            { Status(err); MessageBox.Show(err, "发送内容有误", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            SendBytes(data, null);
            RememberHistory(SendBox.Text);
        }

        /// <summary>
        /// Invalid content is skipped silently here, so a bad entry does not raise a dialog on
        /// every tick.
        /// </summary>
        private void SendTick(object sender, EventArgs e)
        {
            byte[] data; string err;
            if (!BuildSendBytes(SendBox.Text, ChkHexSend.IsChecked == true, out data, out err)) return;
            SendBytes(data, null);
        }

        /// <summary>
        /// The line ending is appended before the check, so the check covers it. Example: hex "01
        /// 03" with CRLF becomes 01 03 0D 0A, and the check is computed over those four bytes and
        /// appended.
        /// </summary>
        private bool BuildSendBytes(string text, bool hex, out byte[] data, out string err)
        {
            data = null; err = "";
            byte[] body;
            if (hex)
            {
                if (!ByteUtil.TryParseHex(text ?? "", out body))
                { err = "HEX 发送模式下内容不是合法十六进制（可用空格分隔，如 01 03 00 00 00 02）"; return false; }
            }
            else body = ByteUtil.FromText(text ?? "", CurrentEncoding());
            data = ApplyAppendCheck(ApplyEol(body));
            return true;
        }

        /// <summary>
        /// A null CmbEol counts as index 0.
        /// </summary>
        private byte[] ApplyEol(byte[] body) { return Eol.Apply(body, CmbEol == null ? 0 : CmbEol.SelectedIndex); }

        /// <summary>
        /// Returns the same array when no check applies; otherwise a new array holding the body
        /// followed by the check bytes.
        /// </summary>
        private byte[] ApplyAppendCheck(byte[] body)
        {
            CheckSpec ck = CmbAppendCheck.SelectedItem as CheckSpec;
            if (ck == null || ck.SizeInBytes <= 0) return body;
            byte[] pad = ck.Compute(body, 0, body.Length);
            byte[] outp = new byte[body.Length + pad.Length];
            Array.Copy(body, outp, body.Length);
            Array.Copy(pad, 0, outp, body.Length, pad.Length);
            return outp;
        }

        /// <summary>
        /// Read from the combo at each use, so a change applies to the next send or display. Any
        /// failure getting the encoding falls back to UTF-8 without BOM; "Unicode" is UTF-16
        /// little-endian.
        /// </summary>
        private Encoding CurrentEncoding()
        {
            ComboBoxItem it = CmbEnc.SelectedItem as ComboBoxItem;
            string s = it == null ? "UTF-8" : it.Content as string;
            try
            {
                switch (s)
                {
                    case "GBK": return Encoding.GetEncoding("GBK");
                    case "ASCII": return Encoding.ASCII;
                    case "Unicode": return Encoding.Unicode;
                    default: return new UTF8Encoding(false);
                }
            }
            catch { return new UTF8Encoding(false); }
        }

        /// <summary>
        /// Whitespace-only text is ignored. An exact duplicate anywhere in the list leaves it
        /// unchanged rather than moving it to the front. New text goes to the front, and the oldest
        /// entries beyond 60 are removed.
        /// </summary>
        private void RememberHistory(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            AppConfig cfg = AppState.Config;
            for (int i = 0; i < cfg.History.Count; i++)
                if (string.Equals(cfg.History[i], text, StringComparison.Ordinal)) return;
            cfg.History.Insert(0, text);
            while (cfg.History.Count > 60) cfg.History.RemoveAt(cfg.History.Count - 1);
        }

        private void ClearSend(object sender, RoutedEventArgs e) { SendBox.Clear(); }

        // ------------------------------------------------------- send list table
        private void RowAdd(object sender, RoutedEventArgs e)
        {
            // The name comes from the current count, so after deletions it can repeat: three rows,
            // delete one, add one, and the new row is again named "项3".
            SendItem it = new SendItem { Name = "项" + (_sendItems.Count + 1).ToString(CultureInfo.InvariantCulture) };
            if (!string.IsNullOrWhiteSpace(SendBox.Text)) it.Text = SendBox.Text;
            _sendItems.Add(it);
            SendList.SelectedItem = it;
            SendList.ScrollIntoView(it);
        }
        private void RowCopy(object sender, RoutedEventArgs e)
        {
            SendItem it = SendList.SelectedItem as SendItem;
            if (it == null) return;
            int i = _sendItems.IndexOf(it);
            // The copy is inserted directly below the selected row.
            _sendItems.Insert(i + 1, it.Clone());
        }
        private void RowDelete(object sender, RoutedEventArgs e)
        {
            SendItem it = SendList.SelectedItem as SendItem;
            if (it != null) _sendItems.Remove(it);
        }
        private void RowSendClick(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the row it belongs to.
            SendItem it = (sender as FrameworkElement) == null ? null : (sender as FrameworkElement).DataContext as SendItem;
            if (it != null) SendItemNow(it);
        }
        private void RowDelClick(object sender, RoutedEventArgs e)
        {
            SendItem it = (sender as FrameworkElement) == null ? null : (sender as FrameworkElement).DataContext as SendItem;
            if (it != null) _sendItems.Remove(it);
        }
        /// <summary>
        /// Sends each checked row once, in table order. If nothing was sent, because no row is
        /// checked or every checked row failed, it falls back to sending every row once.
        /// </summary>
        private void RowSendAll(object sender, RoutedEventArgs e)
        {
            int sent = 0;
            foreach (SendItem it in _sendItems)
            {
                if (!it.Enabled) continue;          // 只发送勾选了「循环」的项
                if (SendItemNow(it)) sent++;
            }
            if (sent == 0)
            {
                // 没有勾选任何项时退化为「顺序发送全部」
                foreach (SendItem it in _sendItems) { if (SendItemNow(it)) sent++; }
                Status(sent == 0 ? "发送列表是空的" : "已按顺序发送全部 " + sent + " 条");
                return;
            }
            Status("已按顺序发送勾选的 " + sent + " 条");
        }

        /// <summary>一键停止：取消全部循环复选。</summary>
        private void RowStopAll(object sender, RoutedEventArgs e)
        {
            // Clearing Enabled stops ListTick from sending the row; NextDue is left as it was.
            foreach (SendItem it in _sendItems) it.Enabled = false;
            Status("已停止全部循环发送");
        }

        private void RowImport(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog { Filter = "发送列表|*.json|所有文件|*.*" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // Imported rows are appended to the table, not replacing it. Rows are added only
                // after the whole file has parsed, so a parse error adds nothing.
                JVal root = JVal.Parse(File.ReadAllText(dlg.FileName, Encoding.UTF8));
                List<SendItem> items = SendListIo.FromJson(root);
                foreach (SendItem it in items) _sendItems.Add(it);
                Status("已导入 " + items.Count + " 条");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        private void RowExport(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
            { Filter = "发送列表|*.json", FileName = "sendlist.json" };
            if (dlg.ShowDialog() != true) return;
            try { File.WriteAllText(dlg.FileName, SendListIo.ToJson(_sendItems).ToText(), Encoding.UTF8); Status("已导出到 " + dlg.FileName); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Each row uses its own HexMode and EolIndex but shares the encoding and check combos with
        /// the send box. Invalid hex unchecks the row so its loop stops. SentCount grows only when
        /// SendBytes succeeds.
        /// </summary>
        private bool SendItemNow(SendItem it)
        {
            if (!IsOpen) { Status("未连接，发送列表未启动"); return false; }
            byte[] data; byte[] body;
            if (it.HexMode)
            {
                if (!ByteUtil.TryParseHex(it.Text ?? "", out body))
                {
                    // 单项 HEX 非法时停掉它，其余照发
                    it.Enabled = false;
                    Status("发送项「" + it.Name + "」不是合法 HEX，已停止它的循环");
                    return false;
                }
            }
            else body = ByteUtil.FromText(it.Text ?? "", CurrentEncoding());
            data = ApplyAppendCheck(Eol.Apply(body, it.EolIndex));
            if (!SendBytes(data, null)) return false;
            it.SentCount += 1;
            return true;
        }

        /// <summary>
        /// A row is due when NextDue is unset (MinValue) or already past. NextDue is reset after
        /// every attempt, successful or not. Because the timer ticks every 50 ms, an Interval of
        /// 1000 fires about every 1000 to 1050 ms, and an Interval of 0 fires on every tick.
        /// </summary>
        private void ListTick(object sender, EventArgs e)
        {
            if (_closing || !IsOpen) return;
            DateTime now = DateTime.Now;
            for (int i = 0; i < _sendItems.Count; i++)
            {
                SendItem it = _sendItems[i];
                if (!it.Enabled) continue;
                if (it.NextDue != DateTime.MinValue && now < it.NextDue) continue;
                SendItemNow(it);
                it.NextDue = DateTime.Now.AddMilliseconds(it.Interval);
            }
        }

        /// <summary>
        /// Shared handler for the display options. It copies them into Cfg at once because
        /// AppendData reads HexDisplay and AutoScroll from Cfg. Turning merging off flushes pending
        /// bytes so they are not held back. It also refreshes the repeat timer and the log file
        /// state.
        /// </summary>
        private void OptChanged(object sender, RoutedEventArgs e)
        {
            Cfg.HexDisplay = ChkHexView.IsChecked == true;
            Cfg.ShowTime = ChkTime.IsChecked == true;
            Cfg.AutoScroll = ChkAutoScroll.IsChecked == true;
            Cfg.ShowFrameLen = ChkShowLen.IsChecked == true;
            Cfg.ShowSentData = ChkShowSent.IsChecked == true;
            Cfg.MergeRx = ChkMerge.IsChecked == true;
            Cfg.MergeMs = ParseInt(TxtMergeMs.Text, 30);
            if (ChkMerge.IsChecked != true) { try { _rxMergeTimer.Stop(); } catch { } FlushRxPending(); }
            SyncTimers();
            SetupLogFile();
        }

        private void EncChanged(object sender, SelectionChangedEventArgs e) { }

        /// <summary>
        /// Only reports the choice; the line ending is applied when the bytes are built.
        /// </summary>
        private void EolChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbEol == null) return;
            switch (CmbEol.SelectedIndex)
            {
                case 1: Status("发送末尾将追加 CRLF (0D 0A)"); break;
                case 2: Status("发送末尾将追加 LF (0A)"); break;
                case 3: Status("发送末尾将追加 CR (0D)"); break;
                default: Status("发送末尾不追加任何字符"); break;
            }
        }

        /// <summary>
        /// The interval has a floor of 10 ms, and unparsable text gives 1000. The timer runs only
        /// while repeat is checked and the link is open; Open, Close and OptChanged call this to
        /// keep that true.
        /// </summary>
        private void SyncTimers()
        {
            int iv = ParseInt(TxtInterval.Text, 1000);
            if (iv < 10) iv = 10;
            _sendTimer.Interval = TimeSpan.FromMilliseconds(iv);
            _sendTimer.IsEnabled = ChkRepeat != null && ChkRepeat.IsChecked == true && IsOpen;
        }

        /// <summary>
        /// Checking the box opens a new UTF-8 file under the logs folder, named by time and Kind,
        /// with AutoFlush so each line reaches the file as it is written. A writer that is already
        /// open is kept while the box stays checked, and unchecking disposes it.
        /// </summary>
        private void SetupLogFile()
        {
            if (ChkLogFile.IsChecked == true)
            {
                if (_logWriter == null)
                {
                    try
                    {
                        string dir = Path.Combine(AppConfig.Dir, "logs");
                        Directory.CreateDirectory(dir);
                        string name = string.Format(CultureInfo.InvariantCulture,
                            "{0:yyyyMMdd_HHmmss}_{1}.txt", DateTime.Now, Cfg.Kind);
                        _logWriter = new StreamWriter(Path.Combine(dir, name), false, Encoding.UTF8) { AutoFlush = true };
                        Status("日志写入 " + Path.Combine(dir, name));
                    }
                    catch (Exception ex) { Status("日志文件创建失败: " + ex.Message); }
                }
            }
            else if (_logWriter != null)
            {
                try { _logWriter.Dispose(); } catch { }
                _logWriter = null;
            }
        }

        // ------------------------------------------------------- slave
        private ushort _tid;
        /// <summary>
        /// Runs as a DataArrived subscriber on the UI thread for each emitted frame. TCP kinds
        /// unwrap a Modbus TCP frame and other kinds unwrap RTU, so merging matters for split RTU
        /// frames. The transaction id is kept in _tid and echoed in the reply. A null response
        /// sends nothing. The reply goes back to the same remote and is also shown as a plain line.
        /// </summary>
        private void HandleSlaveRequest(byte[] data, string remote)
        {
            if (!MbSlave.Enabled) return;
            // Chooses between the store shared across sessions and this slave pane's own store.
            ModbusSlaveStore store = Cfg.SlaveUseShared ? AppState.SharedSlave : MbSlave.LocalStore;
            bool isTcp = Cfg.Kind == "TcpClient" || Cfg.Kind == "TcpServer";
            byte id;
            byte[] pdu;
            bool ok = isTcp ? ModbusTcp.TryUnwrap(data, out _tid, out id, out pdu)
                            : ModbusRtu.TryUnwrap(data, out id, out pdu);
            if (!ok) return;
            // Requests addressed to another unit id are ignored unless "any id" is enabled.
            if (!Cfg.SlaveAnyId && id != Cfg.SlaveId) return;
            byte[] resp = store.Handle(id, pdu);
            if (resp == null) return;
            byte[] wire = isTcp ? ModbusTcp.Wrap(_tid, id, resp) : ModbusRtu.Wrap(id, resp);
            SendBytes(wire, remote);
            AppendPlain("[从站应答] " + ByteUtil.ToHex(wire));
        }

        // ------------------------------------------------------- testing / cleanup
        internal void AppendForTest(bool isTx, byte[] data, string remote) { AppendData(isTx, data, remote); }
        /// <summary>
        /// Goes through the same merge path as real link data.
        /// </summary>
        internal void InjectRx(byte[] data, string remote) { OnRxChunk(data, remote); }
        /// <summary>
        /// Clears the view, pending bytes and counters without emitting the pending frame.
        /// </summary>
        internal void ResetRxForTest()
        {
            ViewBox.Document.Blocks.Clear();
            _rxPending.Clear();
            try { _rxMergeTimer.Stop(); } catch { }
            _rxFrames = 0; _txFrames = 0; _lastRxLen = 0; _lastTxLen = 0;
            UpdateStat();
        }
        internal string DocumentTextForTest() { return DocumentText(); }

        /// <summary>
        /// _closing is set first, so queued dispatcher actions and ListTick stop touching the view.
        /// Pending merged bytes are discarded, not emitted. Close then releases the link, and the
        /// log writer is disposed last.
        /// </summary>
        public void Shutdown()
        {
            _closing = true;
            FramePane.Detach();
            MbSlave.Detach();
            try { _sendTimer.Stop(); } catch { }
            try { _listTimer.Stop(); } catch { }
            try { _rxMergeTimer.Stop(); } catch { }
            _rxPending.Clear();
            Close();
            if (_logWriter != null) { try { _logWriter.Dispose(); } catch { } _logWriter = null; }
        }

        /// <summary>
        /// Reads the event into a local before calling it, so a handler removed at the same moment
        /// cannot make it null between the check and the call.
        /// </summary>
        private void Status(string msg)
        {
            Action<string> cb = OnStatusChanged; if (cb != null) cb(msg);
        }
    }
}
