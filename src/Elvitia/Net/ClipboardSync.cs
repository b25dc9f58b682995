using System.Windows;
using System.Windows.Threading;
using RemoteShare.Protocol;

namespace RemoteShare.App.Net;

/// <summary>
/// Keeps the remote and local clipboards in sync (text), bidirectionally over the encrypted
/// channel. Polls the local clipboard; echo-suppressed via <see cref="_last"/> so we don't bounce
/// a change back to its origin. Call from a UI (STA) thread.
/// </summary>
public sealed class ClipboardSync
{
    private readonly Func<string, Task> _send;
    private readonly DispatcherTimer _timer;
    private string _last = "";

    public ClipboardSync(Func<string, Task> send)
    {
        _send = send;
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(1200) };
        _timer.Tick += (_, _) => Poll();
    }

    public void Start() { _last = ReadClipboard(); _timer.Start(); }
    public void Stop() => _timer.Stop();

    private void Poll()
    {
        var cur = ReadClipboard();
        if (cur.Length == 0 || cur == _last) return;
        _last = cur;
        _ = _send(cur);                       // fire-and-forget push to the peer
    }

    public void OnRemoteText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        _last = text;                         // mark so our poller doesn't echo it back
        Application.Current?.Dispatcher.Invoke(() => { try { Clipboard.SetText(text); } catch { } });
    }

    private static string ReadClipboard()
    {
        try { return Application.Current?.Dispatcher.Invoke(() => Clipboard.ContainsText() ? Clipboard.GetText() : "") ?? ""; }
        catch { return ""; }
    }
}
