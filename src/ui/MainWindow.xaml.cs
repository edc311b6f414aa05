/*
 * Hosts one tab per communication session and keeps a parallel list of session views that the rest
 * of the window reads. Startup rebuilds sessions from the saved configuration, reports any that
 * throw, and falls back to one serial session when none could be added. A half-second dispatcher
 * timer sums the byte counters and connected count across that list for the status bar. Closing a
 * tab or the window shuts the sessions down, and saving rewrites the configuration's session list
 * from the live views in creation order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommStudio.Core;

namespace CommStudio.Ui
{
    /// <summary>
    /// 主窗口：多会话标签；底部状态条显示操作提示与全局收发统计。
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Set only after a session was really added, so a configuration whose sessions all
            // fail still gets the default session below.
            bool any = false;
            foreach (var cfg in AppState.Config.Sessions)
            {
                try { AddSession(cfg, true); any = true; }
                catch (Exception ex) { Status("会话加载失败: " + ex.Message); }   // 一个会话出错不影响其余会话
            }
            // The default session is added with silent set to false, so the status bar announces
            // it.
            if (!any) AddSession(new SessionConfig { Kind = "Serial" }, false); // 首次启动默认一个串口会话

            // The timer is created after the sessions exist. Being a dispatcher timer, its tick
            // runs on the UI thread and can read the views and status controls directly.
            timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += TimerTick;
            timer.Start();
        }

        private readonly System.Windows.Threading.DispatcherTimer timer;
        private void TimerTick(object sender, EventArgs e)
        {
            long tx = 0, rx = 0;
            int open = 0;
            // Totals are rebuilt from zero on every tick, so a closed session drops out at once.
            // For example, views with 10 and 5 sent bytes show ↑15.
            foreach (var v in views) { tx += v.TxBytes; rx += v.RxBytes; if (v.IsOpen) open++; }
            StatSessions.Text = string.Format(CultureInfo.InvariantCulture, "会话 {0}（已连接 {1}）", views.Count, open);
            StatBytes.Text = string.Format(CultureInfo.InvariantCulture, "↑{0} ↓{1}", tx, rx);
        }

        /// <summary>
        /// Views are kept in creation order. SaveAll writes sessions in this order and the timer
        /// sums over it, so every added view must be listed here and removed again when its tab
        /// closes.
        /// </summary>
        private readonly List<SessionView> views = new List<SessionView>();
        /// <summary>
        /// Each tool window is kept so that repeated menu clicks reuse one instance. The menu
        /// handlers create a new one when the field is null or the window is not loaded.
        /// </summary>
        private CrcCalcWindow crcWin;
        private FrameDesignerWindow frameWin;
        private SlaveDataWindow slaveWin;

        // ---- 会话管理 ----

        private void AddSession(SessionConfig cfg, bool silent)
        {
            SessionView view = new SessionView(cfg);
            // Routes the view's status messages to the shared status bar.
            view.OnStatusChanged += ViewStatus;

            // 标签头: 名称 + 关闭按钮
            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };
            TextBlock name = new TextBlock { Text = view.TitleText, Margin = new Thickness(0, 0, 6, 0) };
            Button close = new Button
            {
                Content = "×",
                Padding = new Thickness(3, -2, 3, -2),
                FontSize = 13,
                MinWidth = 18,
                MinHeight = 16,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = (Brush)FindResource("FgDim")
            };
            // The lambda captures the view rather than a tab index, so the button still closes the
            // right tab after other tabs have been removed.
            close.Click += (s, e) => CloseTab(view);
            header.Children.Add(name);
            header.Children.Add(close);

            TabItem tab = new TabItem { Header = header, Content = view };
            Tabs.Items.Add(tab);
            Tabs.SelectedItem = tab;
            views.Add(view);
            view.BindHeader(name);
            if (!silent) Status("已新建会话: " + view.TitleText);
        }

        private void ViewStatus(string msg) { Status(msg); }

        private void CloseTab(SessionView view)
        {
            // Shutdown errors are swallowed so the tab and list entry are still removed.
            try { view.Shutdown(); } catch { }
            // The tab is found by its content, not by the selection, because the close button can
            // belong to a tab that is not selected.
            for (int i = Tabs.Items.Count - 1; i >= 0; i--)
            {
                TabItem t = Tabs.Items[i] as TabItem;
                if (t != null && t.Content == view)
                {
                    Tabs.Items.RemoveAt(i);
                    break;
                }
            }
            views.Remove(view);
            Status("会话已关闭");
        }

        public void Status(string msg)
        {
            StatusText.Text = msg;
        }

        private void NewSession(string kind)
        {
            SessionConfig cfg = new SessionConfig { Kind = kind };
            // The name uses the port a fresh configuration starts with.
            if (kind == "TcpServer") cfg.Name = "服务端 " + cfg.ListenPort;
            if (kind == "Udp") cfg.Name = "UDP " + cfg.LocalPort;
            AddSession(cfg, false);
        }

        // ---- 菜单处理 ----

        private void MenuNewSerial(object sender, RoutedEventArgs e) { NewSession("Serial"); }
        private void MenuNewTcpClient(object sender, RoutedEventArgs e) { NewSession("TcpClient"); }
        private void MenuNewTcpServer(object sender, RoutedEventArgs e) { NewSession("TcpServer"); }
        private void MenuNewUdp(object sender, RoutedEventArgs e) { NewSession("Udp"); }

        private void MenuCloseCurrent(object sender, RoutedEventArgs e)
        {
            TabItem tab = Tabs.SelectedItem as TabItem;
            if (tab == null) return;
            SessionView view = tab.Content as SessionView;
            if (view != null) CloseTab(view);
        }

        private void MenuSave(object sender, RoutedEventArgs e)
        {
            SaveAll();
            Status("配置已保存到 " + AppConfig.FilePath);
        }

        private void MenuCrc(object sender, RoutedEventArgs e)
        {
            if (crcWin == null || !crcWin.IsLoaded) crcWin = new CrcCalcWindow { Owner = this };
            crcWin.Show();
            crcWin.Activate();
        }

        private void MenuFrame(object sender, RoutedEventArgs e)
        {
            if (frameWin == null || !frameWin.IsLoaded) frameWin = new FrameDesignerWindow { Owner = this };
            frameWin.Show();
            frameWin.Activate();
        }

        private void MenuSlave(object sender, RoutedEventArgs e)
        {
            if (slaveWin == null || !slaveWin.IsLoaded) slaveWin = new SlaveDataWindow(AppState.SharedSlave) { Owner = this };
            slaveWin.Show();
            slaveWin.Activate();
        }

        private void MenuAbout(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this,
                "CommStudio 通讯调试工具\n" +
                "串口 / TCP 客户端 / TCP 服务端 / UDP 多实例并发\n" +
                "Modbus RTU+TCP 主站与从站\n" +
                "自定义 CRC8/16/32 与可视化数据帧\n\n" +
                ".NET Framework 4.8 · 零第三方依赖",
                "关于", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void SaveAll()
        {
            // The list is cleared and refilled from the open views, so closed sessions disappear
            // from the saved configuration.
            AppState.Config.Sessions.Clear();
            foreach (var v in views) AppState.Config.Sessions.Add(v.CollectConfig());
            AppState.Save();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // When the tab control or view list is not available, only the base handler runs.
            if (Tabs == null || views == null) { base.OnClosing(e); return; }
            try
            {
                // Each shutdown is guarded on its own so one failing session does not stop the
                // others or the save. The outer catch lets the window close even if saving throws.
                foreach (var v in views) { try { v.Shutdown(); } catch { } }
                SaveAll();
            }
            catch { }
            // Stopping the timer keeps ticks from touching the status bar after the window closes.
            if (timer != null) timer.Stop();
            base.OnClosing(e);
        }
    }
}
