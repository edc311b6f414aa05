/*
 * Starts the application in one of two ways. In self-test mode the SelfTest.Run result becomes the
 * process exit code and no main window opens; otherwise it shows MainWindow.
 */
using System;
using System.IO;
using System.Windows;

namespace CommStudio.Ui
{
    /// <summary>
    /// 程序入口：带 --selftest 参数时只跑自检，退出码即自检结果；否则打开主窗口。
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (Array.IndexOf(e.Args, "--selftest") >= 0)
            {
                // 自检期间会开关若干窗口，必须显式退出，否则最后一个窗口关闭时进程就结束了
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Shutdown(SelfTest.Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.txt")));
                return;
            }
            new MainWindow().Show();
        }
    }
}
