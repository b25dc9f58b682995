using System.Windows;
using RemoteShare.App.Tray;

namespace RemoteShare.App;

/// <summary>Elvitia lives in the tray: the tray icon opens the settings window and quits the app.</summary>
public partial class App : Application
{
    private TrayIcon? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Closing the settings window must not end the process; only the tray's quit request calls
        // Shutdown, and the first command-line argument overrides the relay URL.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var relayUrl = e.Args.Length > 0 ? e.Args[0] : "ws://127.0.0.1:5080/";

        _tray = new TrayIcon();
        var settings = new SettingsWindow(_tray, relayUrl);
        _tray.OpenRequested += () => { settings.Show(); settings.Activate(); };
        _tray.QuitRequested += () => Shutdown();
        settings.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        base.OnExit(e);
    }
}
