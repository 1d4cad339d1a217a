namespace EasyVoice.App;

/// <summary>
/// Точка входа. Автозапуск — через пользовательский Run-ключ реестра.
/// </summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        // The named mutex is created already owned, so a second launch sees created == false and
        // exits at once without showing a tray icon.
        using var singleInstance = new Mutex(initiallyOwned: true, "EasyVoice.SingleInstance", out var created);
        if (!created) return; // уже запущено

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NETCOREAPP
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif

        // Disposed after the loop ends, so the tray icon, hotkey and timers are released.
        using var context = new TrayApplicationContext();
        Application.Run(context);
        // Keeps the mutex reachable for the whole message loop, so the single-instance guard
        // cannot be collected early.
        GC.KeepAlive(singleInstance);
    }
}
