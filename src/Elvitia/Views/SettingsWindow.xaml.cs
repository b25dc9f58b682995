using System.Windows;
using RemoteShare.App.Tray;

namespace RemoteShare.App;

/// <summary>
/// Settings window that the tray opens: the remote host's ID and password and the relay address
/// (kept for this run), and the button that opens a <see cref="RemoteViewWindow"/> with them.
/// Closing it only hides it; the app lives in the tray.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Only the Closed handler of a started session uses this; it updates the tray status and shows
    /// a notice.
    /// </summary>
    private readonly TrayIcon _tray;
    private string _hostId = "", _password = "", _relayUrl;

    public SettingsWindow(TrayIcon tray, string relayUrl)
    {
        InitializeComponent();
        _tray = tray;
        _relayUrl = relayUrl;
        ShowValues();
    }

    private void HostId_Click(object sender, RoutedEventArgs e)
    {
        // A null answer from the dialog keeps the stored ID as it was.
        _hostId = PromptDialog.Ask(this, "معرّف الجهاز", "أدخل معرّف الجهاز البعيد.", _hostId) ?? _hostId;
        ShowValues();
    }

    private void Password_Click(object sender, RoutedEventArgs e)
    {
        _password = PromptDialog.Ask(this, "كلمة السر", "أدخل كلمة سر الجهاز البعيد.", _password) ?? _password;
        ShowValues();
    }

    private void Relay_Click(object sender, RoutedEventArgs e)
    {
        _relayUrl = PromptDialog.Ask(this, "عنوان الخادم", "أدخل عنوان خادم الترحيل.", _relayUrl) ?? _relayUrl;
        ShowValues();
    }

    private void ShowValues()
    {
        HostIdText.Text = _hostId.Length > 0 ? _hostId : "—";
        // The password shows as bullets of equal length, so "abc" shows as "•••". An empty value
        // shows as a dash.
        PasswordText.Text = _password.Length > 0 ? new string('•', _password.Length) : "—";
        RelayText.Text = _relayUrl;
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        var view = new RemoteViewWindow(_hostId, _password, _relayUrl);
        // This local keeps the ID the session opened with, so the end notice names that host even
        // if the ID is edited later.
        var host = _hostId;
        _tray.SetStatus("متصل بـ " + host);
        view.Closed += (_, _) =>
        {
            _tray.SetStatus("جاهز");
            _tray.Notify("Elvitia", "انتهت الجلسة مع " + host);
        };
        view.Show();
        await view.BeginAsync();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling stops WPF from destroying the window. Hide then keeps it and its values, so
        // the tray can show it again.
        e.Cancel = true;
        Hide();
    }
}
