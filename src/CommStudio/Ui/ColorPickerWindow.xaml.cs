/*
 * Lets the user choose an RGB colour, either by clicking one of a grid of preset swatches or by
 * typing a hex code. _color holds the current choice, and a swatch click, a valid edit and OK all
 * write to it. The static Pick helper shows the window modally with a starting colour and returns
 * Selected only when OK succeeds. TryParseColor and ToHex are static, so other code can use them
 * without opening a window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CommStudio.Core;

namespace CommStudio.Ui
{
    /// <summary>
    /// 通用取色窗口：顶部一排常用色块供单击，下方填 #RRGGBB 可精确填值或粘贴。
    /// </summary>
    public partial class ColorPickerWindow : Window
    {
        public Color Selected { get { return _color; } }
        /// <summary>
        /// Starts as white, so a window that never receives SetColor reports white.
        /// </summary>
        private Color _color = Colors.White;

        public ColorPickerWindow()
        {
            InitializeComponent();
            BuildSwatches();
            TxtHex.Text = ToHex(_color);
        }

        /// <summary>弹一个取色窗，返回选中的颜色；取消则返回 null。</summary>
        public static Color? Pick(Window owner, Color current, string title)
        {
            ColorPickerWindow win = new ColorPickerWindow();
            win.Owner = owner;
            win.TxtTitle.Text = title;
            win.SetColor(current);
            // ShowDialog returns true only after OkClick sets DialogResult; Cancel or closing the
            // window gives null.
            return win.ShowDialog() == true ? win.Selected : (Color?)null;
        }

        private void BuildSwatches()
        {
            string[] hexes = ConstArrays.Tokens(
                "5CD65C 4EC9B0 00E676 7CE38B 9CCC65 C0CA33 B2FF59 69F0AE " +
                "FF79C6 FF4FA3 F06292 FF87C8 FFABD3 E040FB FF80AB F48FB1 " +
                "4FC3F7 29B6F6 64B5F6 82AAFF 80DEEA 4DD0E1 00BCD4 26C6DA " +
                "FFD54F FFCA28 FFB74D FFCC80 FFD180 FFAB40 FF7043 FF8A65 " +
                "FFFFFF E0E0E0 BDBDBD 9E9E9E 757575 616161 424242 000000");
            // Each of the forty six-digit codes becomes a 40x26 bordered swatch. FindResource
            // throws if no "Border" resource is reachable.
            foreach (string hex in hexes)
            {
                Color c = (Color)ColorConverter.ConvertFromString("#" + hex);
                Border b = new Border();
                b.Width = 40; b.Height = 26;
                b.Margin = new Thickness(2);
                b.Background = new SolidColorBrush(c);
                b.BorderBrush = (Brush)FindResource("Border");
                b.BorderThickness = new Thickness(1);
                b.Cursor = System.Windows.Input.Cursors.Hand;
                b.ToolTip = "#" + hex;
                // c is declared inside the loop body, so each handler captures its own swatch
                // colour rather than the last one.
                b.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { SetColor(c); };
                Swatches.Children.Add(b);
            }
        }

        private void SetColor(Color c)
        {
            _color = c;
            TxtHex.Text = ToHex(c);
        }

        /// <summary>
        /// Alpha is dropped: a colour with A=0x80, R=0x5C, G=0xD6, B=0x5C becomes "#5CD65C".
        /// </summary>
        public static string ToHex(Color c)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }

        private void HexChanged(object sender, TextChangedEventArgs e)
        {
            // 界面刚初始化时 Preview / TxtWarn 可能还没生成，防空
            if (Preview == null || TxtWarn == null) return;
            Color c;
            // Invalid text leaves _color and the preview at the last valid colour and only shows
            // the warning.
            if (TryParseColor(TxtHex.Text, out c))
            {
                _color = c;
                Preview.Background = new SolidColorBrush(c);
                TxtWarn.Text = "";
            }
            else
            {
                TxtWarn.Text = "格式应为 #RRGGBB";
            }
        }

        /// <summary>接受 #RRGGBB / RRGGBB / #AARRGGBB / AARRGGBB。</summary>
        public static bool TryParseColor(string text, out Color c)
        {
            c = Colors.White;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim();
            // Prefixing '#' lets a bare "5CD65C" go through ColorConverter's hex syntax. Any
            // converter exception is swallowed, and the method returns false with c left white.
            if (!t.StartsWith("#")) t = "#" + t;
            try
            {
                object o = ColorConverter.ConvertFromString(t);
                if (o is Color) { c = (Color)o; return true; }
            }
            catch { }
            return false;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            Color c;
            // The text is parsed again so the returned colour always matches what is typed; an
            // invalid value keeps the dialog open.
            if (!TryParseColor(TxtHex.Text, out c))
            {
                MessageBox.Show(this, "颜色格式不对，应形如 #5CD65C", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _color = c;
            DialogResult = true;
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
