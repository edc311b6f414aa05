/*
 * Holds the per-session Modbus slave settings and a private register store, and shows a rolling
 * log fed by both that store and the application-wide shared store. The settings round-trip
 * through Apply and Collect. The table button opens a data window on whichever store the radio
 * buttons select. Detach must be called when the session goes away, because the shared store
 * otherwise keeps a reference to this panel through its log handler.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CommStudio.Core;

namespace CommStudio.Ui
{
    public partial class ModbusSlaveView : UserControl
    {
        public ModbusSlaveView()
        {
            InitializeComponent();
            local = new ModbusSlaveStore();
            local.OnLog += AppendLog;
            AppState.SharedSlave.OnLog += AppendLog;
        }

        private SessionView parent;
        private ModbusSlaveStore local;
        private SlaveDataWindow win;
        private readonly System.Text.StringBuilder log = new System.Text.StringBuilder();

        public bool Enabled { get { return ChkEnable.IsChecked == true; } }
        public ModbusSlaveStore LocalStore { get { return local; } }

        public void Attach(SessionView parent) { this.parent = parent; }
        /// <summary>会话关闭时退订全局共享数据区的日志，让本面板可被回收。</summary>
        public void Detach() { AppState.SharedSlave.OnLog -= AppendLog; }

        public void Apply(SessionConfig cfg)
        {
            ChkEnable.IsChecked = cfg.SlaveEnabled;
            TxtId.Text = cfg.SlaveId.ToString(CultureInfo.InvariantCulture);
            ChkAnyId.IsChecked = cfg.SlaveAnyId;
            RbShared.IsChecked = cfg.SlaveUseShared;
            RbLocal.IsChecked = !cfg.SlaveUseShared;
        }

        public void Collect(SessionConfig cfg)
        {
            cfg.SlaveEnabled = ChkEnable.IsChecked == true;
            int id;
            // A non-numeric ID is saved as 1.
            cfg.SlaveId = int.TryParse(TxtId.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? id : 1;
            cfg.SlaveAnyId = ChkAnyId.IsChecked == true;
            cfg.SlaveUseShared = RbShared.IsChecked == true;
        }

        private void AppendLog(string line)
        {
            // BeginInvoke queues the update on this control's dispatcher, so the handler may be
            // raised from any thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                log.Append(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)).Append("  ").Append(line).Append(Environment.NewLine);
                // Once the log passes 8000 characters, only the newest 4000 are kept.
                if (log.Length > 8000) log.Remove(0, log.Length - 4000);
                TxtLog.Text = log.ToString();
            }));
        }

        private void OpenTable(object sender, RoutedEventArgs e)
        {
            ModbusSlaveStore s = RbShared.IsChecked == true ? AppState.SharedSlave : local;
            // An open window keeps the store it was created with. Changing the radio buttons only
            // takes effect after that window has closed.
            if (win == null || !win.IsLoaded)
            {
                win = new SlaveDataWindow(s) { Owner = Window.GetWindow(this) };
            }
            win.Show();
            win.Activate();
        }
    }
}
