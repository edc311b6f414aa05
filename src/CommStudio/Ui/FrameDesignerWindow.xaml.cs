/*
 * Edits the shared template list in AppState.Templates. A list box picks the template, and a panel
 * of per-field rows is rebuilt whenever the field list or a field's layout changes. Each row's
 * controls write straight into the live FrameField through closures, so field edits apply at once.
 * The template name is committed only on Save. The _loading flag mutes the list's selection
 * handler while RefreshList repopulates it, and TplSelected is then called once by hand. Saving
 * persists AppState, raises the templates-changed notification and reselects the template being
 * edited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CommStudio.Core;

namespace CommStudio.Ui
{
    public partial class FrameDesignerWindow : Window
    {
        /// <summary>
        /// Template currently loaded into the rows panel, or null when the list is empty or has no
        /// selection; the add, copy, delete and move handlers all return early when it is null.
        /// </summary>
        private FrameTemplate _tpl;
        /// <summary>
        /// Set only inside RefreshList, so selection events raised while the list is cleared and
        /// refilled are ignored.
        /// </summary>
        private bool _loading;

        public FrameDesignerWindow()
        {
            InitializeComponent();
            FillKinds();
            RefreshList();
        }

        private void FillKinds()
        {
            CmbNewKind.Items.Clear();
            CmbNewKind.Items.Add(KindItem(FieldKind.Const));
            CmbNewKind.Items.Add(KindItem(FieldKind.Length));
            CmbNewKind.Items.Add(KindItem(FieldKind.Cmd));
            CmbNewKind.Items.Add(KindItem(FieldKind.Addr));
            CmbNewKind.Items.Add(KindItem(FieldKind.Seq));
            CmbNewKind.Items.Add(KindItem(FieldKind.Data));
            CmbNewKind.Items.Add(KindItem(FieldKind.Check));
            // Casting the enum to an index relies on the items above being added in the same order
            // as FieldKind's numeric values.
            CmbNewKind.SelectedIndex = (int)FieldKind.Data;
        }

        private static ComboBoxItem KindItem(FieldKind k)
        {
            // A throwaway FrameField supplies the display text for the kind, and the Tag carries
            // the enum value back to the handlers that read the selection.
            var f = new FrameField { Kind = k };
            return new ComboBoxItem { Content = f.KindText, Tag = k };
        }

        private void RefreshList()
        {
            _loading = true;
            // Clearing and setting SelectedIndex both raise SelectionChanged, which TplSelected
            // ignores while _loading is true.
            TplList.Items.Clear();
            foreach (FrameTemplate t in AppState.Templates) TplList.Items.Add(t);
            if (TplList.Items.Count > 0) TplList.SelectedIndex = 0;
            _loading = false;
            // Called by hand to load whatever ended up selected, or to blank the editor when no
            // templates remain; the handler uses neither argument, so nulls are fine.
            TplSelected(null, null);
        }

        private void TplSelected(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            // A null selection clears the name, rows and info text instead of leaving the previous
            // template on screen.
            _tpl = TplList.SelectedItem as FrameTemplate;
            if (_tpl == null)
            {
                TxtName.Text = "";
                Rows.Children.Clear();
                TxtInfo.Text = "";
                return;
            }
            TxtName.Text = _tpl.Name;
            RebuildRows();
        }

        private void NewTpl(object sender, RoutedEventArgs e)
        {
            // A new template starts with a constant "EB 90" header and a variable-length data
            // field.
            var t = new FrameTemplate { Name = "新模板" };
            var head = new FrameField { Name = "帧头", Kind = FieldKind.Const, ConstHex = "EB 90" };
            var data = new FrameField { Name = "数据", Kind = FieldKind.Data, DataVariable = true };
            t.Fields.Add(head);
            t.Fields.Add(data);
            AppState.Templates.Add(t);
            RefreshList();
            // RefreshList has already selected index 0; this second selection fires TplSelected
            // outside _loading and loads the new template.
            TplList.SelectedItem = t;
        }

        private void CopyTpl(object sender, RoutedEventArgs e)
        {
            if (_tpl == null) return;
            // The copy comes from FrameTemplate.Clone; only its name is changed here before it is
            // added and selected.
            var c = _tpl.Clone();
            c.Name = _tpl.Name + " 副本";
            AppState.Templates.Add(c);
            RefreshList();
            TplList.SelectedItem = c;
        }

        private void DelTpl(object sender, RoutedEventArgs e)
        {
            if (_tpl == null) return;
            AppState.Templates.Remove(_tpl);
            // Cleared before RefreshList so no stale reference survives if the list ends up empty;
            // otherwise the first remaining template is selected.
            _tpl = null;
            RefreshList();
        }

        private void AddField(object sender, RoutedEventArgs e)
        {
            if (_tpl == null) return;
            var cbi = CmbNewKind.SelectedItem as ComboBoxItem;
            // Falls back to Data when nothing is selected or the Tag is not a FieldKind.
            FieldKind k = cbi != null && cbi.Tag is FieldKind ? (FieldKind)cbi.Tag : FieldKind.Data;
            var f = new FrameField { Kind = k, Name = DefaultName(k) };
            if (k == FieldKind.Const) f.ConstHex = "EB 90";
            // New check fields get CRC-16 with the Modbus preset, the same default the kind box
            // applies when switching to Check.
            if (k == FieldKind.Check)
            {
                f.Check.Kind = CheckKind.Crc16;
                f.Check.Crc = CrcPresets.Modbus;
            }
            _tpl.Fields.Add(f);
            RebuildRows();
        }

        private static string DefaultName(FieldKind k)
        {
            if (k == FieldKind.Const) return "帧头";
            if (k == FieldKind.Length) return "长度";
            if (k == FieldKind.Cmd) return "命令";
            if (k == FieldKind.Addr) return "地址";
            if (k == FieldKind.Seq) return "序号";
            if (k == FieldKind.Data) return "数据";
            // Check and any value not listed above get this name.
            return "校验";
        }

        /// <summary>
        /// Every row is destroyed and recreated. Changes that alter which controls a row shows
        /// (kind, the variable-length flag, order, removal) call back here, while text, width and
        /// checkbox edits only write to the field.
        /// </summary>
        private void RebuildRows()
        {
            Rows.Children.Clear();
            if (_tpl == null) return;
            for (int i = 0; i < _tpl.Fields.Count; i++)
            {
                FrameField f = _tpl.Fields[i];
                var border = new Border
                {
                    BorderBrush = (System.Windows.Media.Brush)FindResource("Border"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(4),
                    Margin = new Thickness(0, 2, 0, 2)
                };
                var wp = new WrapPanel();
                border.Child = wp;

                var idx = new TextBlock
                {
                    Text = "#" + (i + 1).ToString(CultureInfo.InvariantCulture),
                    Width = 28,
                    Foreground = (System.Windows.Media.Brush)FindResource("FgDim")
                };
                wp.Children.Add(idx);

                var nameBox = new TextBox { Width = 90, Text = f.Name };
                // Written on every keystroke; FrameView later uses this name as the key for the
                // field's input box.
                nameBox.TextChanged += (s, a) => { f.Name = nameBox.Text; };
                wp.Children.Add(Labeled("名称", nameBox));

                var kindBox = new ComboBox { Width = 80 };
                foreach (FieldKind k in KindOrder()) kindBox.Items.Add(KindItem(k));
                // Same ordering assumption as in FillKinds: KindOrder must list kinds in
                // FieldKind's numeric order.
                kindBox.SelectedIndex = (int)f.Kind;
                kindBox.SelectionChanged += (s, a) =>
                {
                    if (_loading) return;
                    var cb = kindBox.SelectedItem as ComboBoxItem;
                    if (cb == null || !(cb.Tag is FieldKind)) return;
                    FieldKind nk = (FieldKind)cb.Tag;
                    // Reselecting the current kind returns without rebuilding.
                    if (nk == f.Kind) return;
                    f.Kind = nk;
                    // The spec is only initialised while it is None, so switching away from Check
                    // and back keeps the previously chosen algorithm.
                    if (nk == FieldKind.Check && f.Check.Kind == CheckKind.None)
                    {
                        f.Check.Kind = CheckKind.Crc16;
                        f.Check.Crc = CrcPresets.Modbus;
                    }
                    // Rebuilt because the kind decides which editors appear in this row.
                    RebuildRows();
                };
                wp.Children.Add(Labeled("类型", kindBox));

                // 字节宽
                if (f.Kind == FieldKind.Length || f.Kind == FieldKind.Cmd || f.Kind == FieldKind.Addr ||
                    f.Kind == FieldKind.Seq || (f.Kind == FieldKind.Data && !f.DataVariable))
                {
                    var sizeBox = new ComboBox { Width = 46 };
                    sizeBox.Items.Add("1");
                    sizeBox.Items.Add("2");
                    sizeBox.Items.Add("4");
                    // Any Size other than 2 or 4, say 3, shows as "1", but the field keeps 3 until
                    // the user picks a width.
                    sizeBox.SelectedIndex = f.Size == 2 ? 1 : (f.Size == 4 ? 2 : 0);
                    sizeBox.SelectionChanged += (s, a) =>
                    {
                        f.Size = sizeBox.SelectedIndex == 1 ? 2 : (sizeBox.SelectedIndex == 2 ? 4 : 1);
                    };
                    wp.Children.Add(Labeled("字节", sizeBox));
                }

                // The endianness box appears for Length, Cmd, Addr, Seq and Check.
                if (f.Kind != FieldKind.Const && f.Kind != FieldKind.Data)
                {
                    var be = new CheckBox { Content = "大端", IsChecked = f.BigEndian, Margin = new Thickness(6, 0, 0, 0) };
                    be.Click += (s, a) => { f.BigEndian = be.IsChecked == true; };
                    wp.Children.Add(be);
                }

                if (f.Kind == FieldKind.Const)
                {
                    var cb = new TextBox { Width = 120, Text = f.ConstHex, FontFamily = (System.Windows.Media.FontFamily)FindResource("Mono") };
                    // Stored as raw text on each keystroke; the hex is not parsed here.
                    cb.TextChanged += (s, a) => { f.ConstHex = cb.Text; };
                    wp.Children.Add(Labeled("常量HEX", cb));
                }

                if (f.Kind == FieldKind.Length)
                {
                    var adj = new TextBox { Width = 46, Text = f.LengthAdjust.ToString(CultureInfo.InvariantCulture) };
                    adj.TextChanged += (s, a) =>
                    {
                        int v;
                        // Text that does not parse, such as "" or "-", leaves the previous
                        // LengthAdjust in place; signed values like "-2" are accepted.
                        if (int.TryParse(adj.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) f.LengthAdjust = v;
                    };
                    wp.Children.Add(Labeled("补偿", adj));
                }

                if (f.Kind == FieldKind.Data)
                {
                    var varLen = new CheckBox { Content = "变长", IsChecked = f.DataVariable, Margin = new Thickness(6, 0, 0, 0) };
                    // Rebuilt because fixed-length data shows the width box and variable-length
                    // data does not.
                    varLen.Click += (s, a) => { f.DataVariable = varLen.IsChecked == true; RebuildRows(); };
                    wp.Children.Add(varLen);
                }

                // 校验类型下拉
                if (f.Kind == FieldKind.Check)
                {
                    var ckBox = new ComboBox { Width = 170 };
                    int selIdx = -1; int n = 0;
                    // Matches on check kind and, for CRCs, on preset name: two null CRCs match,
                    // while a null on only one side does not.
                    foreach (CheckSpec sp in CheckFactory.All(false))
                    {
                        ckBox.Items.Add(sp);
                        if (sp.Kind == f.Check.Kind && ((sp.Crc == null && f.Check.Crc == null) ||
                            (sp.Crc != null && f.Check.Crc != null && sp.Crc.Name == f.Check.Crc.Name))) selIdx = n;
                        n++;
                    }
                    // With no match the first entry is shown, but f.Check stays unchanged because
                    // the handler is attached after SelectedIndex is set.
                    if (selIdx < 0) selIdx = 0;
                    ckBox.SelectedIndex = selIdx;
                    ckBox.SelectionChanged += (s, a) =>
                    {
                        var sp = ckBox.SelectedItem as CheckSpec;
                        // Cloned so the field does not share the spec object held in the combo
                        // box.
                        if (sp != null) f.Check = sp.Clone();
                    };
                    wp.Children.Add(Labeled("算法", ckBox));
                    var skip = new TextBox { Width = 40, Text = f.CheckSkipBytes.ToString(CultureInfo.InvariantCulture) };
                    skip.TextChanged += (s, a) =>
                    {
                        int k;
                        // Non-integer text is ignored and the last valid skip count stays.
                        if (int.TryParse(skip.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out k)) f.CheckSkipBytes = k;
                    };
                    wp.Children.Add(Labeled("跳过", skip));
                }

                // Copied because a C# for loop shares one variable across iterations; capturing i
                // directly would give every button the final count.
                int myIdx = i;
                var up = new Button { Content = "↑", Width = 26, Margin = new Thickness(8, 0, 2, 0) };
                up.Click += (s, a) => Move(myIdx, -1);
                var dn = new Button { Content = "↓", Width = 26, Margin = new Thickness(0, 0, 2, 0) };
                dn.Click += (s, a) => Move(myIdx, 1);
                var del = new Button { Content = "✕", Width = 26 };
                del.Click += (s, a) =>
                {
                    // Guards against an index that no longer exists in the field list.
                    if (_tpl == null || myIdx >= _tpl.Fields.Count) return;
                    _tpl.Fields.RemoveAt(myIdx);
                    RebuildRows();
                };
                wp.Children.Add(up);
                wp.Children.Add(dn);
                wp.Children.Add(del);

                Rows.Children.Add(border);
            }
            TxtInfo.Text = string.Format(CultureInfo.InvariantCulture, "{0} 个字段", _tpl.Fields.Count);
        }

        /// <summary>
        /// Must list kinds in the same order as FillKinds, because row kind boxes are indexed by
        /// (int)f.Kind.
        /// </summary>
        private static FieldKind[] KindOrder()
        {
            var l = new List<FieldKind>();
            l.Add(FieldKind.Const);
            l.Add(FieldKind.Length);
            l.Add(FieldKind.Cmd);
            l.Add(FieldKind.Addr);
            l.Add(FieldKind.Seq);
            l.Add(FieldKind.Data);
            l.Add(FieldKind.Check);
            return l.ToArray();
        }

        private static StackPanel Labeled(string text, Control c)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
            // The helper is static, so the brush is looked up in application resources rather than
            // the window's own.
            sp.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("FgDim"),
                Margin = new Thickness(0, 0, 3, 0)
            });
            sp.Children.Add(c);
            return sp;
        }

        /// <summary>
        /// Example: idx 2 with delta -1 removes the field at index 2 and reinserts it at index 1,
        /// swapping it with the field above. Moves past either end are ignored.
        /// </summary>
        private void Move(int idx, int delta)
        {
            if (_tpl == null) return;
            int to = idx + delta;
            if (to < 0 || to >= _tpl.Fields.Count) return;
            FrameField f = _tpl.Fields[idx];
            _tpl.Fields.RemoveAt(idx);
            _tpl.Fields.Insert(to, f);
            RebuildRows();
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            // Kept because RefreshList resets the selection to the first template.
            FrameTemplate keep = _tpl;
            // The name box is not bound to the template, so the name is committed only here.
            if (_tpl != null) _tpl.Name = TxtName.Text;
            AppState.Save();
            // Listeners such as FrameView refill their template lists from this notification.
            AppState.NotifyTemplatesChanged();
            RefreshList();
            if (keep != null) TplList.SelectedItem = keep;      // 留在正在编辑的模板上
            MessageBox.Show(this, "已保存，各会话页的模板下拉会自动刷新", "保存", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
