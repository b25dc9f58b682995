using System.Windows;
using Forms = System.Windows.Forms;

namespace RemoteShare.App.Tray;

/// <summary>
/// Tray / notification-area integration.
/// Keeps the app reachable from the notification area and offers the basic controls:
/// open the settings window and quit.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// The icon and its menu stay alive until Dispose; both menu "open" and a double-click raise
    /// OpenRequested.
    /// </summary>
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ToolStripMenuItem _statusItem;

    public event Action? OpenRequested;
    public event Action? QuitRequested;

    public TrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();

        // Disabled so it acts as a read-only status label, not a clickable command.
        _statusItem = new Forms.ToolStripMenuItem("Elvitia") { Enabled = false };

        var open = new Forms.ToolStripMenuItem("فتح الإعدادات");
        open.Click += (_, _) => OpenRequested?.Invoke();

        var quit = new Forms.ToolStripMenuItem("إيقاف وخروج");
        quit.Click += (_, _) => QuitRequested?.Invoke();

        menu.Items.Add(_statusItem);
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(open);
        menu.Items.Add(quit);

        _icon = new Forms.NotifyIcon
        {
            Icon = LoadIcon(),
            Visible = true,
            Text = "Elvitia",
            ContextMenuStrip = menu,
        };

        // Double-clicking the tray icon brings the window back, the standard tray behaviour.
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
    }

    /// <summary>
    /// A 80-char status gives a 70-char tooltip (10-char prefix plus the first 60), while the menu
    /// label keeps all 80.
    /// </summary>
    public void SetStatus(string text)
    {
        // Tooltip text length is limited by NotifyIcon.
        string tip = text.Length > 60 ? text[..60] : text;
        _icon.Text = "Elvitia — " + tip;
        _statusItem.Text = text;
    }

    public void Notify(string title, string message)
    {
        // Any failure to show the balloon is swallowed, so callers never see an exception from a
        // notification.
        try
        {
            _icon.BalloonTipTitle = title;
            _icon.BalloonTipText = message;
            _icon.ShowBalloonTip(3000);
        }
        catch { /* notifications are best-effort */ }
    }

    /// <summary>
    /// Falls back to the stock icon when the resource is missing (null stream) or cannot be loaded.
    /// </summary>
    private static System.Drawing.Icon LoadIcon()
    {
        try
        {
            var res = Application.GetResourceStream(new Uri("pack://application:,,,/icon.ico"));
            if (res?.Stream is { } s) return new System.Drawing.Icon(s);
        }
        catch { /* fall back to the stock icon */ }
        return System.Drawing.SystemIcons.Application;
    }

    public void Dispose()
    {
        // Hiding before disposing removes the icon from the notification area right away.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
