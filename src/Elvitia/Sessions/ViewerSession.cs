using System.Windows;
using RemoteShare.App.Net;
using RemoteShare.Protocol;

namespace RemoteShare.App.Sessions;

/// <summary>Drives a viewer-side connection: connect → authenticate → stream screen → send input.</summary>
public sealed class ViewerSession : IAsyncDisposable
{
    private readonly FileTransferService _files;
    public FileTransferService Files => _files;
    private readonly RelayConnection _conn = new();
    private readonly string _hostId;
    private readonly string _password;
    private SessionCrypto? _crypto;

    public event Action<string>? Status;
    public event Action<int, int>? ScreenSize;
    public event Action<TileUpdate>? TileReceived;
    public event Action? FrameCompleted;
    public event Action<bool, string>? AuthCompleted;
    public event Action<MonitorInfo[], int>? MonitorsReceived;
    public event Action? Disconnected;

    public bool Authenticated { get; private set; }
    /// <summary>
    /// Data messages are ignored and input is dropped until both authentication and key exchange
    /// are done.
    /// </summary>
    private bool Ready => Authenticated && _crypto?.Ready == true;
    /// <summary>Clipboard sync with the remote host (both directions).</summary>
    private ClipboardSync? _clipboard;

    public ViewerSession(string hostId, string password)
    {
        // A host id typed as "123 456 789" becomes "123456789".
        _hostId = hostId.Replace(" ", "").Trim();
        _password = password;
        _files = new FileTransferService(_conn);
    }

    public async Task ConnectAsync(string relayUrl, CancellationToken ct)
    {
        // Subscribed before connecting: the receive loop starts inside ConnectAsync and can
        // deliver a reply at once.
        _conn.MessageReceived += OnMessageAsync;
        _conn.Closed += ex =>
        {
            Status?.Invoke(ex is null ? "Disconnected." : $"Connection lost: {ex.Message}");
            Disconnected?.Invoke();
        };

        Status?.Invoke("Connecting to relay…");
        await _conn.ConnectAsync(relayUrl, ct);
        await _conn.SendJsonAsync(MessageType.ConnectRequest, new ConnectRequestMsg(_hostId), ct);
    }

    private async Task OnMessageAsync(MessageType type, ReadOnlyMemory<byte> payload)
    {
        // Handlers get no token, so sends made here cannot be cancelled.
        var ct = CancellationToken.None;
        switch (type)
        {
            case MessageType.ConnectResult:
                var cr = Frame.DecodeJson<ConnectResultMsg>(payload);
                if (!cr.Ok) { Status?.Invoke($"Could not connect: {cr.Reason}"); AuthCompleted?.Invoke(false, cr.Reason); }
                else Status?.Invoke("Connected to host — authenticating…");
                break;

            case MessageType.AuthChallenge:
                var ch = Frame.DecodeJson<AuthChallengeMsg>(payload);
                // The proof is built from the password with the host's salt and iteration count;
                // only the proof goes into the message.
                var proof = PasswordCrypto.DeriveProof(_password, ch.Salt, ch.Iterations);
                await _conn.SendJsonAsync(MessageType.AuthRequest, new AuthRequestMsg(proof), ct);
                break;

            case MessageType.AuthResult:
                var ar = Frame.DecodeJson<AuthResultMsg>(payload);
                // Follows the latest result, so a rejection leaves it false.
                Authenticated = ar.Accepted;
                AuthCompleted?.Invoke(ar.Accepted, ar.Reason);
                Status?.Invoke(ar.Accepted ? "Authenticated. Securing channel…" : $"Rejected: {ar.Reason}");
                break;

            case MessageType.KeyExchange:
                // A key exchange arriving before authentication is dropped.
                if (!Authenticated) break;
                var kx = Frame.DecodeJson<KeyExchangeMsg>(payload);
                _crypto = new SessionCrypto();
                // Establish takes the password as well as the peer's public key.
                _crypto.Establish(kx.PublicKeyBase64, _password);
                // Set before our reply: from here on outgoing data frames are encrypted, while our
                // KeyExchange is a control frame and stays clear.
                _conn.Crypto = _crypto;
                await _conn.SendJsonAsync(MessageType.KeyExchange, new KeyExchangeMsg(_crypto.PublicKeyBase64), ct);
                // Built on the UI thread: its DispatcherTimer ticks on the dispatcher of the thread that creates it.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Clipboard text goes out as a data frame, so it is encrypted.
                    _clipboard = new ClipboardSync(t => _conn.SendDataJsonAsync(MessageType.ClipboardText, new ClipboardTextMsg(t), default));
                    _clipboard.Start();
                });
                Status?.Invoke("Receiving screen…");
                break;

            case MessageType.MonitorList:
                // Screen, monitor, clipboard and file messages are ignored until Ready.
                if (Ready)
                {
                    var ml = Frame.DecodeJson<MonitorListMsg>(payload);
                    MonitorsReceived?.Invoke(ml.Monitors, ml.Current);
                }
                break;
            case MessageType.ScreenInfo:
                if (Ready)
                {
                    var si = Frame.DecodeJson<ScreenInfoMsg>(payload);
                    ScreenSize?.Invoke(si.Width, si.Height);
                }
                break;
            case MessageType.ScreenTile:
                if (Ready)
                {
                    var (x, y, w, h, jpeg) = BinaryCodec.DecodeTile(payload);
                    TileReceived?.Invoke(new TileUpdate(x, y, w, h, jpeg.ToArray()));
                }
                break;
            case MessageType.FrameEnd:
                if (Ready) FrameCompleted?.Invoke();
                break;
            case MessageType.ClipboardText:
                if (Ready) _clipboard?.OnRemoteText(Frame.DecodeJson<ClipboardTextMsg>(payload).Text);
                break;
            // Raised while the link may still be open, so the window can react to the host
            // leaving.
            case MessageType.PeerLeft:
                Status?.Invoke("Host ended the session.");
                Disconnected?.Invoke();
                break;
            case MessageType.FileOffer:
            case MessageType.FileAccept:
            case MessageType.FileReject:
            case MessageType.FileChunk:
            case MessageType.FileComplete:
            case MessageType.FileError:
                // Awaited inside the receive loop, so chunks are written in the order they arrive.
                if (Ready) await _files.HandleAsync(type, payload, ct);
                break;
        }
    }

    // --- Input forwarding (data messages) ---
    public Task SendMouseMoveAsync(double nx, double ny) =>
        Ready ? _conn.SendDataJsonAsync(MessageType.MouseMove, new MouseMoveMsg(nx, ny), default) : Task.CompletedTask;
    /// <summary>
    /// Every input send completes at once without sending until Ready.
    /// </summary>
    public Task SendMouseButtonAsync(int button, bool down) =>
        Ready ? _conn.SendDataJsonAsync(MessageType.MouseButton, new MouseButtonMsg(button, down), default) : Task.CompletedTask;
    public Task SendMouseWheelAsync(int delta) =>
        Ready ? _conn.SendDataJsonAsync(MessageType.MouseWheel, new MouseWheelMsg(delta), default) : Task.CompletedTask;
    public Task SendKeyAsync(int vk, bool down) =>
        Ready ? _conn.SendDataJsonAsync(MessageType.KeyEvent, new KeyEventMsg(vk, down), default) : Task.CompletedTask;

    public Task SetQualityAsync(int level) =>
        Ready ? _conn.SendDataJsonAsync(MessageType.QualityPref, new QualityPrefMsg(level), default) : Task.CompletedTask;
    public Task SelectMonitorAsync(int index) =>
        Ready ? _conn.SendDataJsonAsync(MessageType.SelectMonitor, new SelectMonitorMsg(index), default) : Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        // Stopped on the UI thread because its timer belongs to that dispatcher.
        Application.Current?.Dispatcher.Invoke(() => _clipboard?.Stop());
        _crypto?.Dispose();
        _conn.Dispose();
        await Task.CompletedTask;
    }
}
