/*
 * Shows a remote screen for one viewer session and sends local mouse and keyboard input back to
 * it. BeginAsync creates a ViewerSession and connects; a screen-size event allocates the bitmap,
 * and each JPEG tile is decoded and written into it. Session callbacks go through
 * Dispatcher.Invoke, so UI state is only touched on the UI thread. When the connection drops, the
 * dead session is disposed and fresh ones are built, up to ten times, unless _userClosing has been
 * set by a failed login or by closing the window. Input is sent only while Controlling holds, and
 * file offers and progress are reported in the status line.
 */
using System.Windows;
using RemoteShare.App.Sessions;
using RemoteShare.Protocol;

namespace RemoteShare.App;

/// <summary>
/// Remote display window. Renders decoded screen tiles into a WriteableBitmap, reports the
/// remote resolution so it knows the display's dimensions, and forwards input while control
/// is enabled (mapping view coordinates into remote pixels). Auto-reconnects.
/// </summary>
public partial class RemoteViewWindow : Window
{
    /// <summary>
    /// These values are kept so that every reconnect builds its new session with the same host,
    /// password and relay.
    /// </summary>
    private readonly string _hostId, _password, _relayUrl;
    /// <summary>
    /// This is replaced on each reconnect; handlers dereference it with !, so BeginAsync has to run
    /// before the toolbar or input are used.
    /// </summary>
    private ViewerSession? _session;
    /// <summary>
    /// The bitmap stays null until the first screen-size event, and tiles that arrive before it are
    /// dropped.
    /// </summary>
    private System.Windows.Media.Imaging.WriteableBitmap? _canvas;
    private int _remoteW, _remoteH;

    private int _quality = 1; // 0 fast, 1 balanced, 2 high
    private int _currentMonitor;
    private MonitorInfo[] _monitors = Array.Empty<MonitorInfo>();
    /// <summary>
    /// Set on a failed login and on close, and checked by the reconnect loop so that it stops.
    /// </summary>
    private bool _userClosing;
    private bool _isFullscreen;
    private WindowState _prevState;

    public RemoteViewWindow(string hostId, string password, string relayUrl)
    {
        // Key-up events go straight to SendKey, while key-down events pass through
        // OnPreviewKeyDown first so that F11 and Escape can be taken locally.
        InitializeComponent();
        _hostId = hostId; _password = password; _relayUrl = relayUrl;
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewKeyUp += (_, e) => SendKey(e, false);
        UpdateQualityLabel();
    }

    public async Task BeginAsync()
    {
        // A failed first connect is only shown in the status line; this method does not retry it.
        _session = NewSession();
        try { await _session.ConnectAsync(_relayUrl, CancellationToken.None); }
        catch (Exception ex) { StatusText.Text = "فشل: " + ex.Message; }
    }

    /// <summary>
    /// Every session, the first and each reconnect, gets its handlers here, so any new session
    /// event has to be wired in this method.
    /// </summary>
    private ViewerSession NewSession()
    {
        var s = new ViewerSession(_hostId, _password);
        s.Status += msg => Dispatcher.Invoke(() => StatusText.Text = Localize(msg));
        s.ScreenSize += OnScreenSize;
        s.TileReceived += OnTile;
        s.AuthCompleted += OnAuth;
        s.MonitorsReceived += OnMonitors;
        s.Disconnected += OnDisconnected;
        WireFileEvents(s);
        return s;
    }

    private void OnAuth(bool ok, string? reason)
    {
        Dispatcher.Invoke(() =>
        {
            if (ok) { LiveDot.Fill = Brush("SuccessBrush"); LockText.Visibility = Visibility.Visible; }
            else
            {
                System.Windows.MessageBox.Show(this, "كلمة السر غير صحيحة أو تعذّر الاتصال.", "Elvitia", MessageBoxButton.OK, MessageBoxImage.Warning);
                // _userClosing is set before Close so that a disconnect caused by closing does not
                // start the reconnect loop.
                _userClosing = true; Close();
            }
        });
    }

    private async void OnDisconnected()
    {
        if (_userClosing) return;
        // WebSocket sessions are one-shot objects — dispose the dead one, build a fresh one.
        await Dispatcher.Invoke(async () =>
        {
            LiveDot.Fill = Brush("WarnBrush");
            // Each attempt disposes the previous session, waits 3 seconds and connects a new one,
            // returning on the first success. That is at most ten tries, about 30 seconds of
            // waiting plus connect time. The loop runs inside Dispatcher.Invoke, so the status
            // updates run on the UI thread.
            for (int attempt = 1; attempt <= 10 && !_userClosing; attempt++)
            {
                StatusText.Text = $"انقطع الاتصال — إعادة المحاولة ({attempt})…";
                // Errors from disposing an already dead or failed session are ignored so the retry
                // goes on.
                try { await _session!.DisposeAsync(); } catch { }
                await Task.Delay(3000);
                if (_userClosing) return;
                _session = NewSession();
                try { await _session.ConnectAsync(_relayUrl, CancellationToken.None); return; }
                catch { /* try again */ }
            }
            if (!_userClosing) StatusText.Text = "تعذّرت إعادة الاتصال.";
        });
    }

    /// <summary>
    /// Status messages are matched by substring in this order, and the first match wins; any text
    /// that matches nothing is shown unchanged.
    /// </summary>
    private static string Localize(string s) => s.Contains("Connecting") ? "جارٍ الاتصال بالخادم…"
        : s.Contains("authenticating") ? "جارٍ التحقق…"
        : s.Contains("Securing") ? "تأمين القناة (تشفير)…"
        : s.Contains("Receiving") ? "متصل — استقبال الشاشة"
        : s.Contains("ended the session") ? "أنهى الطرف الآخر الجلسة"
        : s.Contains("Disconnected") ? "انقطع الاتصال"
        : s.Contains("Could not connect") ? "تعذّر الاتصال بالجهاز" : s;

    private void OnScreenSize(int w, int h) => Dispatcher.Invoke(() =>
    {
        _remoteW = w; _remoteH = h;
        // Each size event replaces the bitmap, so earlier screen content is dropped. Bgr32 uses 4
        // bytes per pixel, the same layout OnTile produces, so 1920×1080 needs 1920·1080·4 bytes.
        _canvas = new System.Windows.Media.Imaging.WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
        ScreenImage.Source = _canvas;
        Title = $"Elvitia — {w}×{h}";
        LiveDot.Fill = Brush("SuccessBrush");
    });

    private void OnMonitors(MonitorInfo[] monitors, int current) => Dispatcher.Invoke(() =>
    {
        _monitors = monitors; _currentMonitor = current;
        MonitorBtn.Visibility = monitors.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        UpdateMonitorLabel();
    });

    private void OnTile(TileUpdate tile) => Dispatcher.Invoke(() =>
    {
        if (_canvas is null) return;
        try
        {
            using var ms = new MemoryStream(tile.Jpeg);
            // Any failure here, such as a bad JPEG or a tile rectangle outside the canvas, is
            // swallowed and that tile is skipped.
            var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(ms, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
            var conv = new System.Windows.Media.Imaging.FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgr32, null, 0);
            // The tile is converted to Bgr32 so its bytes match the canvas. A tile 64 pixels wide
            // has a stride of 256 bytes, and the buffer holds 256 × height bytes.
            int stride = tile.Width * 4;
            var pixels = new byte[stride * tile.Height];
            conv.CopyPixels(pixels, stride, 0);
            _canvas.WritePixels(new System.Windows.Int32Rect(tile.X, tile.Y, tile.Width, tile.Height), pixels, stride, 0);
        }
        catch { /* ignore bad tiles */ }
    });

    // ---------- toolbar actions ----------

    private async void Quality_Click(object sender, RoutedEventArgs e)
    {
        // The label changes before the request is sent, and the cycle goes 1 → 2 → 0 → 1.
        _quality = (_quality + 1) % 3;                 // cycle fast → balanced → high
        UpdateQualityLabel();
        await _session!.SetQualityAsync(_quality);
    }

    private void UpdateQualityLabel()
        => QualityBtn.Content = "الجودة: " + (_quality == 0 ? "سريع" : _quality == 2 ? "عالية" : "متوازن");

    private async void Monitor_Click(object sender, RoutedEventArgs e)
    {
        if (_monitors.Length <= 1) return;
        // The position wraps, so with 3 monitors 2 goes to 0. It is treated as a monitor Index,
        // and UpdateMonitorLabel falls back to the first entry when no Index matches.
        _currentMonitor = (_currentMonitor + 1) % _monitors.Length;
        UpdateMonitorLabel();
        await _session!.SelectMonitorAsync(_currentMonitor);
    }

    private void UpdateMonitorLabel()
    {
        if (_monitors.Length == 0) return;
        var m = _monitors.FirstOrDefault(x => x.Index == _currentMonitor) ?? _monitors[0];
        MonitorBtn.Content = "\uE7F4  " + m.Name;
    }

    private void Fullscreen_Click(object sender, RoutedEventArgs e) => ToggleFullscreen();

    private void ToggleFullscreen()
    {
        if (!_isFullscreen)
        {
            _prevState = WindowState;
            WindowStyle = WindowStyle.None;                 // strip caption + resize border
            ResizeMode = ResizeMode.NoResize;
            if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal; // style change is ignored while maximized
            WindowState = WindowState.Maximized;            // cover the whole screen
            Toolbar.Visibility = Visibility.Collapsed;
            _isFullscreen = true;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;   // native chrome back on
            ResizeMode = ResizeMode.CanResize;
            WindowState = _prevState;
            Toolbar.Visibility = Visibility.Visible;
            _isFullscreen = false;
        }
    }

    /// <summary>
    /// Every input handler checks this: the control toggle has to be checked and the session
    /// authenticated.
    /// </summary>
    private bool Controlling => ControlToggle.IsChecked == true && _session?.Authenticated == true;

    /// <summary>Maps a view position to remote pixel coordinates (0..1), accounting for letterboxing.
    /// Returns null when outside the displayed image.</summary>
    private (double, double)? MapToRemote(System.Windows.Point p)
    {
        // The result is a fraction of the remote screen, not pixels. For a 1000×500 view and a
        // 1920×1080 remote, scale = min(0.521, 0.463) = 0.463, so the image is 888.9×500 with a
        // 55.6 left margin, and the point (500, 250) maps to (0.5, 0.5). A point at x = 30 falls
        // in the margin and returns null.
        if (_remoteW == 0 || _remoteH == 0) return null;
        double viewW = ScreenImage.ActualWidth, viewH = ScreenImage.ActualHeight;
        if (viewW <= 0 || viewH <= 0) return null;
        double scale = Math.Min(viewW / _remoteW, viewH / _remoteH);
        double imgW = _remoteW * scale, imgH = _remoteH * scale;
        double left = (viewW - imgW) / 2, top = (viewH - imgH) / 2;
        double nx = (p.X - left) / imgW, ny = (p.Y - top) / imgH;
        if (nx < 0 || nx > 1 || ny < 0 || ny > 1) return null;
        return (nx, ny);
    }

    // ---------- input ----------

    private async void Screen_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!Controlling) return;
        var pt = MapToRemote(e.GetPosition(ScreenImage));
        if (pt is { } p) await _session!.SendMouseMoveAsync(p.Item1, p.Item2);
    }

    private async void Screen_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!Controlling) return;
        // Keyboard focus moves to the window itself, off any toolbar control, before the click is
        // forwarded.
        Focus();
        // Park the remote cursor where the click happened first, so the click lands at that exact point.
        var pt = MapToRemote(e.GetPosition(ScreenImage));
        if (pt is { } p) await _session!.SendMouseMoveAsync(p.Item1, p.Item2);
        await _session!.SendMouseButtonAsync(ToButton(e.ChangedButton), true);
    }

    private async void Screen_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!Controlling) return;
        await _session!.SendMouseButtonAsync(ToButton(e.ChangedButton), false);
    }

    private async void Screen_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (!Controlling) return;
        // The raw WPF delta is passed on, which is 120 per wheel notch.
        await _session!.SendMouseWheelAsync(e.Delta);
    }

    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // F11 toggles fullscreen; Esc leaves it. Intercepted before SendKey so it is
        // never forwarded to the remote.
        if (e.Key == System.Windows.Input.Key.F11)
        {
            e.Handled = true;
            ToggleFullscreen();
            return;
        }
        // Escape is kept locally only while fullscreen; otherwise it reaches SendKey, which drops
        // it anyway.
        if (e.Key == System.Windows.Input.Key.Escape && _isFullscreen)
        {
            e.Handled = true;
            ToggleFullscreen();
            return;
        }
        SendKey(e, true);
    }

    private async void SendKey(System.Windows.Input.KeyEventArgs e, bool down)
    {
        if (!Controlling) return;
        // Alt combinations arrive as Key.System with the real key in SystemKey, so the real key
        // has to be read from there.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        if (key == System.Windows.Input.Key.Escape || key == System.Windows.Input.Key.F11)
            return; // fullscreen-toggle keys never leak to the remote machine
        int vk = System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
        // Keys with no virtual-key code are left unhandled; sent keys are marked handled so the
        // local window does not also act on them.
        if (vk == 0) return;
        e.Handled = true;
        await _session!.SendKeyAsync(vk, down);
    }

    /// <summary>
    /// Unlisted buttons, such as the extra X buttons, are sent as 0, the same as left.
    /// </summary>
    private static int ToButton(System.Windows.Input.MouseButton b) => b switch
    {
        System.Windows.Input.MouseButton.Left => 0,
        System.Windows.Input.MouseButton.Right => 1,
        System.Windows.Input.MouseButton.Middle => 2,
        _ => 0,
    };

    // ---------- file transfer ----------

    private void WireFileEvents(ViewerSession s)
    {
        var files = s.Files;
        files.Events.IncomingOffer += (id, name, size) => Dispatcher.Invoke(async () =>
        {
            // The yes/no box blocks until the user answers, and the offer is then accepted or
            // rejected by its id.
            if (System.Windows.MessageBox.Show(this, $"الطرف الآخر يريد إرسال ملف:\n\n{name}\n{FormatSize(size)}\n\nقبول؟",
                "ملف وارد", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                await files.AcceptAsync(id, CancellationToken.None);
            else
                await files.RejectAsync(id, CancellationToken.None);
        });
        files.Events.Progress += (id, done, total) => Dispatcher.Invoke(() =>
            StatusText.Text = "ملف: " + FormatSize(done) + " / " + FormatSize(total));
        files.Events.Completed += (id, path) => Dispatcher.Invoke(() =>
            StatusText.Text = string.IsNullOrEmpty(path) ? "تم نقل الملف" : "تم الحفظ: " + path);
        files.Events.Failed += (id, reason) => Dispatcher.Invoke(() => StatusText.Text = "فشل الملف: " + reason);
    }

    private async void SendFile_Click(object sender, RoutedEventArgs e)
    {
        // Files can only be sent over an authenticated session.
        if (_session?.Files is null || !_session.Authenticated) return;
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "اختر ملفًا للإرسال" };
        if (dlg.ShowDialog(this) != true) return;
        try { await _session.Files.SendFileAsync(dlg.FileName, CancellationToken.None); }
        catch (Exception ex) { StatusText.Text = "فشل الإرسال: " + ex.Message; }
    }

    private static System.Windows.Media.Brush Brush(string key) => (System.Windows.Media.Brush)Application.Current.Resources[key];

    private static string FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB" };
        double v = bytes; int i = 0;
        // 1536 bytes gives "1.5 KB". Units stop at GB, so 5 TB shows as "5120 GB".
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#} {units[i]}";
    }

    protected override async void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // _userClosing is set before disposal, so if disposing raises Disconnected the reconnect
        // handler returns at once.
        _userClosing = true;
        if (_session is not null) await _session.DisposeAsync();
    }
}
