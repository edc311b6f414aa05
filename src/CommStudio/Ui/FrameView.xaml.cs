/*
 * Builds frames from a selected template and decodes frames for one session page. The template
 * combo is filled from AppState.Templates, or from FrameTemplate.Sample when that is empty, and is
 * refilled through the dispatcher on the global templates-changed event. RebuildInputs creates one
 * text box per field, keyed by field name. GatherValues turns these into a name-to-text map for
 * FrameCodec.Encode, and the result is shown, sent or copied through the parent SessionView.
 * Attach hooks incoming data, which is decoded when auto-parse is ticked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CommStudio.Core;

namespace CommStudio.Ui
{
    public partial class FrameView : UserControl
    {
        private SessionView _parent;
        /// <summary>
        /// Keyed by field name with ordinal comparison; if two fields share a name, the later box
        /// overwrites the earlier entry.
        /// </summary>
        private readonly Dictionary<string, TextBox> _inputs = new Dictionary<string, TextBox>(StringComparer.Ordinal);

        public FrameView()
        {
            InitializeComponent();
            // Subscribing to a static event keeps this control reachable until Detach
            // unsubscribes.
            AppState.TemplatesChanged += TemplatesChanged;
        }

        /// <summary>
        /// Queues the refresh on this control's dispatcher instead of running it inside the event
        /// raiser's call.
        /// </summary>
        private void TemplatesChanged(object sender, EventArgs e) { Dispatcher.BeginInvoke((Action)RefreshTemplates); }

        public void Attach(SessionView parent)
        {
            _parent = parent;
            parent.DataArrived += OnData;
        }

        /// <summary>会话关闭时退订全局的模板变更事件，让本控件可被回收。</summary>
        public void Detach() { AppState.TemplatesChanged -= TemplatesChanged; }

        public void Apply(SessionConfig cfg) { RefreshTemplates(); }
        public void Collect(SessionConfig cfg) { }

        public void RefreshTemplates()
        {
            // Remembered by name so the selection can be found again after the combo is cleared
            // and refilled.
            string keep = CmbTpl.SelectedItem == null ? null : ((FrameTemplate)CmbTpl.SelectedItem).Name;
            CmbTpl.Items.Clear();
            foreach (FrameTemplate t in AppState.Templates) CmbTpl.Items.Add(t);
            // The sample template is shown only in this combo and is never added to
            // AppState.Templates.
            if (CmbTpl.Items.Count == 0) CmbTpl.Items.Add(FrameTemplate.Sample());
            int sel = 0;
            if (keep != null)
            {
                for (int i = 0; i < CmbTpl.Items.Count; i++)
                    if (((FrameTemplate)CmbTpl.Items[i]).Name == keep) { sel = i; break; }
            }
            CmbTpl.SelectedIndex = sel;
            RebuildInputs();
        }

        private FrameTemplate Current()
        {
            return CmbTpl.SelectedItem as FrameTemplate;
        }

        private void Refresh(object sender, RoutedEventArgs e) { RefreshTemplates(); }

        private void TplChanged(object sender, SelectionChangedEventArgs e)
        {
            RebuildInputs();
        }

        private void RebuildInputs()
        {
            FieldInputs.Children.Clear();
            _inputs.Clear();
            FrameTemplate t = Current();
            if (t == null) return;
            foreach (FrameField f in t.Fields)
            {
                var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                var lb = new TextBlock { Text = f.Name + "（" + f.KindText + "）", Width = 170 };
                var box = new TextBox { Width = 320, FontFamily = (System.Windows.Media.FontFamily)FindResource("Mono") };
                string hint;
                switch (f.Kind)
                {
                    // Const and Check boxes are read-only, and GatherValues skips them, so their
                    // text never reaches the encoder.
                    case FieldKind.Const: box.Text = f.ConstHex; box.IsReadOnly = true; hint = "常量字节（在设计器里改）"; break;
                    case FieldKind.Check: box.IsReadOnly = true; box.Text = "(自动计算) " + f.Check.Name; hint = "自动计算：" + f.Check.Name; break;
                    case FieldKind.Data:
                        // The hint depends on DataVariable, and fixed-length data reports its byte
                        // Size.
                        hint = f.DataVariable ? "数据（HEX，长度由长度字段或剩余字节决定）" : "定长 " + f.Size + " 字节";
                        break;
                    case FieldKind.Seq: hint = "序号（留空则自动递增）"; break;
                    default: hint = f.KindText + "，支持 0x 前缀十六进制或十进制"; break;
                }
                box.ToolTip = hint;
                sp.Children.Add(lb);
                sp.Children.Add(box);
                FieldInputs.Children.Add(sp);
                _inputs[f.Name] = box;
            }
            TxtTplInfo.Text = string.Format(CultureInfo.InvariantCulture, "{0} 个字段", t.Fields.Count);
        }

        private Dictionary<string, string> GatherValues()
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, TextBox> kv in _inputs)
            {
                FrameField f = FindField(kv.Key);
                // A name with no matching field is still passed through to the values map.
                if (f != null && (f.Kind == FieldKind.Const || f.Kind == FieldKind.Check)) continue;
                d[kv.Key] = kv.Value.Text;
            }
            return d;
        }

        private FrameField FindField(string name)
        {
            FrameTemplate t = Current();
            if (t == null) return null;
            foreach (FrameField f in t.Fields) if (f.Name == name) return f;
            return null;
        }

        private void BuildClick(object sender, RoutedEventArgs e)
        {
            FrameTemplate t = Current();
            if (t == null) return;
            string err;
            byte[] f = FrameCodec.Encode(t, GatherValues(), out err);
            // A non-empty err means encoding failed; err must therefore be non-null after Encode.
            if (err.Length > 0) { TxtFrame.Text = "组帧失败: " + err; return; }
            TxtFrame.Text = ByteUtil.ToHex(f) + Environment.NewLine + "长度 " + f.Length + " 字节";
            // The built frame is decoded straight back, so the parse list shows the field
            // breakdown of what was just encoded.
            ShowParse(FrameCodec.Decode(t, f));
        }

        private void SendClick(object sender, RoutedEventArgs e)
        {
            FrameTemplate t = Current();
            if (t == null || _parent == null) return;
            string err;
            byte[] f = FrameCodec.Encode(t, GatherValues(), out err);
            if (err.Length > 0) { TxtFrame.Text = "组帧失败: " + err; return; }
            TxtFrame.Text = ByteUtil.ToHex(f);
            // Only the hex text is shown here; the frame is handed to the parent session to send.
            _parent.SendBytes(f, null);
        }

        private void CopyClick(object sender, RoutedEventArgs e)
        {
            FrameTemplate t = Current();
            if (t == null || _parent == null) return;
            string err;
            byte[] f = FrameCodec.Encode(t, GatherValues(), out err);
            // Unlike build and send, an encoding error is silently ignored here.
            if (err.Length > 0) return;
            _parent.CopyToSendBox(ByteUtil.ToHex(f));
        }

        private void OpenDesigner(object sender, RoutedEventArgs e)
        {
            var w = new FrameDesignerWindow { Owner = Window.GetWindow(this) };
            w.Show();
        }

        private void OnData(byte[] data, string remote)
        {
            // When the box is ticked, each arriving data block is decoded against the current
            // template as one frame.
            if (ChkAutoParse.IsChecked != true) return;
            FrameTemplate t = Current();
            if (t == null) return;
            ShowParse(FrameCodec.Decode(t, data));
        }

        private void ShowParse(FrameParseResult r)
        {
            ParseList.Items.Clear();
            foreach (FieldValue v in r.Values)
            {
                // Failed checks are marked by prefixing the FieldValue's own Display text before
                // it is listed.
                if (!v.CheckOk) v.Display = "✗ " + v.Display;
                ParseList.Items.Add(v);
            }
            // Parse errors are appended below the frame text rather than replacing it.
            if (!r.Ok) TxtFrame.AppendText(Environment.NewLine + "解析失败: " + r.Error);
        }
    }
}
