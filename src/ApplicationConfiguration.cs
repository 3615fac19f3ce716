namespace DawControllerBleReceiver;

/// <summary>
/// .NET 6+ の Windows Forms SDK が生成する初期化クラスの代わり (net48 には無いので手書き)。
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Must run before any window exists. SetCompatibleTextRenderingDefault throws after the
        // first window is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
