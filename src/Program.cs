/*
 * Entry point that allows only one running copy. A named mutex is held for as long as Main runs,
 * and a second launch shows a notice and exits. Otherwise it sets up the application, sends
 * unhandled exceptions from the UI, the AppDomain and unobserved tasks to one AppLog, and runs the
 * tray context until the application exits.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DawControllerBleReceiver;

static class Program
{
    public const string AppName = "DAW Controller Receiver";
    private const string MutexName = "DAWControllerReceiver_SingleInstance";

    [STAThread]
    static void Main()
    {
        // The using statement releases the mutex when Application.Run returns, which lets the next
        // launch proceed.
        using var mutex = new Mutex(true, MutexName, out bool createdNew);
        if (!createdNew)
        {
            MessageBox.Show("DAW Controller Receiver は既に起動しています。\nタスクトレイのアイコンを確認してください。",
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        ApplicationConfiguration.Initialize();
        var log = new AppLog();
        // フォーム操作・イベント処理中の例外でアプリが丸ごと落ちないよう保険
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => log.Write("UIスレッド例外 (継続): " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => log.Write("未処理例外: " + e.ExceptionObject);
        // SetObserved marks the task exception as handled after it has been logged.
        TaskScheduler.UnobservedTaskException += (_, e) => { log.Write("未監視Task例外 (継続): " + e.Exception?.GetBaseException().Message); e.SetObserved(); };
        Application.Run(new TrayAppContext(log));
    }
}
