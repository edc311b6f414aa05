/*
 * Computes a CRC over hex or encoded-text input, using the width, polynomial, initial value,
 * output XOR and reflection flags typed into the form. Choosing an algorithm in CmbAlgo fills
 * those fields from a preset or from a saved custom spec. Recalc is the single computation path:
 * it reads the bytes through GetInputBytes and the parameters through CurrentSpec. It then shows
 * the value in hex, in decimal and as bytes, and lists every entry of CrcPresets.All for
 * comparison. SaveCustom stores the current parameters under a name in AppState.Config.CustomCrcs,
 * persists them and rebuilds the list.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CommStudio.Core;

namespace CommStudio.Ui
{
    /// <summary>
    /// 帧校验计算器：按多项式 / 初值 / 结果异或 / 反射 的填法计算 CRC，
    /// 可选预置算法或已保存的自定义算法，结果可按高低字节序输出。
    /// </summary>
    public partial class CrcCalcWindow : Window
    {
        public CrcCalcWindow()
        {
            InitializeComponent();
            FillAlgos();
            Recalc();
        }

        private void FillAlgos()
        {
            CmbAlgo.Items.Clear();
            foreach (CheckSpec cs in CheckFactory.All(false))
            {
                CmbAlgo.Items.Add(cs);
            }
            foreach (CrcSpec sp in AppState.Config.CustomCrcs)
            {
                // Saved specs come after the built-in entries, wrapped in a CheckSpec whose kind
                // is derived from the width and whose byte order starts little-endian.
                CmbAlgo.Items.Add(new CheckSpec { Kind = CheckFactory.KindOf(sp.Width), Crc = sp.Clone(), BigEndian = false });
            }
            // Selection goes back to the first entry after every rebuild, including the rebuild
            // after SaveCustom.
            CmbAlgo.SelectedIndex = 0;
        }

        private void AlgoChanged(object sender, SelectionChangedEventArgs e)
        {
            CheckSpec cs = CmbAlgo.SelectedItem as CheckSpec;
            // Entries without a CrcSpec leave the form unchanged.
            if (cs == null || cs.Crc == null) return;
            CrcSpec sp = cs.Crc;
            // Width 8 maps to index 0, width 32 to index 2 and any other width to index 1 (16
            // bits), mirroring the mapping in CurrentSpec.
            CmbWidth.SelectedIndex = sp.Width == 8 ? 0 : (sp.Width == 32 ? 2 : 1);
            TxtPoly.Text = sp.Poly.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
            TxtInit.Text = sp.Init.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
            TxtXor.Text = sp.XorOut.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
            ChkRefIn.IsChecked = sp.RefIn;
            ChkRefOut.IsChecked = sp.RefOut;
            Recalc();
        }

        private byte[] GetInputBytes()
        {
            string s = InputBox.Text ?? "";
            if (RbHex.IsChecked == true)
            {
                byte[] b;
                // Null means the hex could not be parsed; Recalc shows an error instead of
                // computing.
                return ByteUtil.TryParseHex(s, out b) ? b : null;
            }
            System.Text.Encoding enc;
            System.Windows.Controls.ComboBoxItem sel = CmbEnc.SelectedItem as System.Windows.Controls.ComboBoxItem;
            string encName = sel == null ? "UTF-8" : (sel.Content as string);
            try
            {
                // The encoding is chosen by the item's text. If GBK is unavailable, the exception
                // falls back to UTF-8 without a BOM, as does any unlisted name.
                if (encName == "GBK") enc = System.Text.Encoding.GetEncoding("GBK");
                else if (encName == "ASCII") enc = System.Text.Encoding.ASCII;
                else enc = new System.Text.UTF8Encoding(false);
            }
            catch { enc = new System.Text.UTF8Encoding(false); }
            return ByteUtil.FromText(s, enc);
        }

        private CrcSpec CurrentSpec()
        {
            // Blank or unparseable fields fall back to poly 0x8005, init 0xFFFF and xor 0,
            // whatever width is chosen.
            int width = CmbWidth.SelectedIndex == 0 ? 8 : (CmbWidth.SelectedIndex == 2 ? 32 : 16);
            return new CrcSpec
            {
                Name = "自定义",
                Width = width,
                Poly = ParseU(TxtPoly.Text, 0x8005),
                Init = ParseU(TxtInit.Text, 0xFFFF),
                XorOut = ParseU(TxtXor.Text, 0),
                RefIn = ChkRefIn.IsChecked == true,
                RefOut = ChkRefOut.IsChecked == true,
            };
        }

        private static ulong ParseU(string hex, ulong def)
        {
            if (string.IsNullOrWhiteSpace(hex)) return def;
            string t = hex.Trim();
            // For example, "0x1021" gives 0x1021, " a001 " gives 0xA001 and "zz" returns def. The
            // value is not masked to the CRC width here.
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t.Substring(2);
            ulong v;
            return ulong.TryParse(t, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : def;
        }

        private void RecalcText(object sender, RoutedEventArgs e) { Recalc(); }
        private void RecalcSel(object sender, SelectionChangedEventArgs e) { Recalc(); }

        private void Recalc()
        {
            // Handlers can fire during InitializeComponent, before the controls used below exist.
            if (!IsInitialized) return;
            // 窗口刚建出来时 XAML 后绑定的控件可能还没生成，此时引用会是 null，必须先防一下
            if (TxtOutHex == null || InputBox == null) return;
            byte[] data = GetInputBytes();
            if (data == null)
            {
                TxtOutHex.Text = "";
                TxtOutDec.Text = "HEX 输入不合法";
                TxtOutBytes.Text = "";
                return;
            }
            bool bigEnd = RbBe.IsChecked == true;
            CrcSpec spec = CurrentSpec();
            ulong v = spec.Compute(data, 0, data.Length);
            // bigEnd changes only the byte sequence; the numeric value v is the same in both
            // orders.
            byte[] valBytes = spec.ComputeBytes(data, 0, data.Length, bigEnd);

            // One hex digit per four bits: width 16 formats as X4, so 0x31C3 prints as "31C3", and
            // width 8 formats as X2.
            int digits = spec.Width / 4;
            TxtOutHex.Text = v.ToString("X" + digits.ToString(System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.InvariantCulture);
            TxtOutDec.Text = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtOutBytes.Text = CommStudio.Core.ByteUtil.ToHex(valBytes);

            // 同时把全部预置算法对当前输入的结果也列出来供核对
            StringBuilder sb = new StringBuilder();
            sb.Append("数据 ").Append(data.Length).Append(" 字节").Append(Environment.NewLine);
            foreach (CrcSpec p in CrcPresets.All)
            {
                // The comparison list shows each preset's bytes in little-endian order regardless
                // of the RbBe choice.
                byte[] vb = p.ComputeBytes(data, 0, data.Length, false);
                sb.Append(p.Name.PadRight(22)).Append("0x");
                sb.Append(p.Compute(data).ToString("X" + (p.Width / 4).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.CultureInfo.InvariantCulture));
                sb.Append("   线序 ").Append(CommStudio.Core.ByteUtil.ToHex(vb));
                sb.Append(Environment.NewLine);
            }
            TxtAll.Text = sb.ToString();
        }

        private void CopyValue(object sender, RoutedEventArgs e)
        {
            // Clipboard failures are ignored.
            try { Clipboard.SetText(TxtOutBytes.Text ?? ""); } catch { }
        }

        private void AppendValue(object sender, RoutedEventArgs e)
        {
            byte[] b;
            // Only non-empty, parseable result bytes are appended, after a single space if the
            // input already has text.
            if (!ByteUtil.TryParseHex(TxtOutBytes.Text, out b) || b.Length == 0) return;
            string cur = (InputBox.Text ?? "").TrimEnd();
            InputBox.Text = cur + (cur.Length > 0 ? " " : "") + ByteUtil.ToHex(b);
        }

        private void SaveCustom(object sender, RoutedEventArgs e)
        {
            string name = (TxtSaveName.Text ?? "").Trim();
            if (name.Length == 0)
            {
                MessageBox.Show(this, "请先填一个名称", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            CrcSpec sp = CurrentSpec();
            sp.Name = name;
            // Names are matched exactly and case-sensitively. A match replaces that spec in place
            // and returns early, so NotifyTemplatesChanged runs only when a new name is added.
            for (int i = 0; i < AppState.Config.CustomCrcs.Count; i++)
            {
                if (AppState.Config.CustomCrcs[i].Name == name)
                {
                    AppState.Config.CustomCrcs[i] = sp;
                    AppState.Save();
                    FillAlgos();
                    return;
                }
            }
            AppState.Config.CustomCrcs.Add(sp);
            AppState.Save();
            FillAlgos();
            AppState.NotifyTemplatesChanged();
        }

        private void RunSelfCheck(object sender, RoutedEventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            // The nine ASCII digits "123456789" are the conventional check input, and each
            // preset's result is compared with its Expected value.
            byte[] data = ConstArrays.Bytes("31 32 33 34 35 36 37 38 39");
            int fail = 0;
            foreach (CrcSpec sp in CrcPresets.All)
            {
                ulong v = sp.Compute(data);
                ulong exp = sp.Expected;
                bool match = (v == exp);
                if (!match) fail++;
                sb.Append(match ? "OK   " : "FAIL ").Append(sp.Name.PadRight(22))
                  .Append("得到 0x").Append(v.ToString("X" + (sp.Width / 4).ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture))
                  .Append("  期望 0x").Append(exp.ToString("X" + (sp.Width / 4).ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture))
                  .Append(Environment.NewLine);
            }
            // The summary header is inserted at the start after the loop, once the failure count
            // is known.
            sb.Insert(0, "基准数据: ASCII \"123456789\"，共 " + CrcPresets.All.Count + " 个预置算法，失败 " + fail + " 个" + Environment.NewLine + Environment.NewLine);
            TxtAll.Text = sb.ToString();
        }
    }
}
