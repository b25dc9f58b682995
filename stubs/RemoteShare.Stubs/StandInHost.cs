// Stand-in for the remote host, a Windows device that this repository does not hold. It captures no
// screen and injects no input: it draws its own picture, prints the input it receives, and does the
// host's side of the session (password proof, key exchange, displays, tiles, clipboard, files)
// through the project's own RelayConnection, FileTransferService, PasswordCrypto and SessionCrypto.
using System.Buffers.Binary;
using System.Text;
using RemoteShare.App.Net;
using RemoteShare.Protocol;

namespace RemoteShare.Stubs;

public sealed class StandInHost
{
    private const int TileSize = 256;
    private static readonly MonitorInfo[] Monitors =
        [new(0, "DISPLAY1", 1280, 720, true), new(1, "DISPLAY2", 1024, 768, false)];

    private readonly RelayConnection _conn = new();
    private readonly FileTransferService _files;
    private readonly string _password;
    private readonly string? _sendPath;
    private string _salt = "";
    private SessionCrypto? _crypto;
    private int _monitor;

    public StandInHost(string password, string? downloadDir, string? sendPath)
    {
        _password = password;
        _sendPath = sendPath;
        _files = new FileTransferService(_conn);
        if (downloadDir is not null) _files.SetDownloadDir(downloadDir);
        _files.Events.IncomingOffer += (id, name, size) => _ = _files.AcceptAsync(id, CancellationToken.None);
        _files.Events.Completed += (id, path) => Console.WriteLine($"File transfer complete: {path}");
        _files.Events.Failed += (id, reason) => Console.WriteLine($"File transfer failed: {reason}");
        _conn.MessageReceived += OnMessageAsync;
        _conn.Closed += ex => Console.WriteLine($"Relay connection closed. {ex?.Message}");
    }

    public async Task StartAsync(string relayUrl, string id)
    {
        await _conn.ConnectAsync(relayUrl, CancellationToken.None);
        await _conn.SendJsonAsync(MessageType.RegisterHost, new RegisterHostMsg(id), CancellationToken.None);
    }

    private async Task OnMessageAsync(MessageType type, ReadOnlyMemory<byte> payload)
    {
        var ct = CancellationToken.None;
        if ((byte)type >= 20 && _conn.Crypto is null) return; // no data before the channel is secured
        switch (type)
        {
            case MessageType.RegisterHostResult:
                Console.WriteLine($"Registered at the relay as {Frame.DecodeJson<RegisterHostResultMsg>(payload).Id}.");
                break;
            case MessageType.PeerJoined:
                Console.WriteLine("Viewer joined.");
                _salt = PasswordCrypto.NewSalt();
                await _conn.SendJsonAsync(MessageType.AuthChallenge, new AuthChallengeMsg(_salt, PasswordCrypto.DefaultIterations), ct);
                break;
            case MessageType.AuthRequest:
                var expected = PasswordCrypto.DeriveProof(_password, _salt, PasswordCrypto.DefaultIterations);
                var ok = PasswordCrypto.Verify(expected, Frame.DecodeJson<AuthRequestMsg>(payload).ProofBase64);
                Console.WriteLine(ok ? "Viewer authenticated." : "Viewer refused: wrong password.");
                await _conn.SendJsonAsync(MessageType.AuthResult, new AuthResultMsg(ok, ok ? "" : "Wrong password."), ct);
                if (!ok) break;
                _crypto = new SessionCrypto();
                await _conn.SendJsonAsync(MessageType.KeyExchange, new KeyExchangeMsg(_crypto.PublicKeyBase64), ct);
                break;
            case MessageType.KeyExchange:
                if (_crypto is null) break;
                _crypto.Establish(Frame.DecodeJson<KeyExchangeMsg>(payload).PublicKeyBase64, _password);
                _conn.Crypto = _crypto;
                await _conn.SendDataJsonAsync(MessageType.MonitorList, new MonitorListMsg(Monitors, _monitor), ct);
                await SendScreenAsync(ct);
                if (_sendPath is not null) await _files.SendFileAsync(_sendPath, ct);
                break;
            case MessageType.SelectMonitor:
                _monitor = Math.Clamp(Frame.DecodeJson<SelectMonitorMsg>(payload).Index, 0, Monitors.Length - 1);
                await SendScreenAsync(ct);
                break;
            case MessageType.MouseMove:
            case MessageType.MouseButton:
            case MessageType.MouseWheel:
            case MessageType.KeyEvent:
            case MessageType.QualityPref:
            case MessageType.ClipboardText:
                Console.WriteLine($"{type}: {Encoding.UTF8.GetString(payload.Span)}");
                break;
            case >= MessageType.FileOffer and <= MessageType.FileError:
                await _files.HandleAsync(type, payload, ct);
                break;
            case MessageType.PeerLeft:
                Console.WriteLine("Viewer left.");
                _conn.Crypto = null;
                _crypto?.Dispose();
                _crypto = null;
                break;
        }
    }

    private async Task SendScreenAsync(CancellationToken ct)
    {
        var m = Monitors[_monitor];
        await _conn.SendDataJsonAsync(MessageType.ScreenInfo, new ScreenInfoMsg(m.Width, m.Height, TileSize), ct);
        for (var y = 0; y < m.Height; y += TileSize)
        for (var x = 0; x < m.Width; x += TileSize)
        {
            int w = Math.Min(TileSize, m.Width - x), h = Math.Min(TileSize, m.Height - y);
            await _conn.SendDataAsync(MessageType.ScreenTile, BinaryCodec.EncodeTilePayload(x, y, w, h, DrawTile(m, x, y, w, h)), ct);
        }
        await _conn.SendDataAsync(MessageType.FrameEnd, [], ct);
    }

    /// <summary>An uncompressed 32-bit BMP of one tile of a gradient picture, tinted per display.</summary>
    private static byte[] DrawTile(MonitorInfo m, int x0, int y0, int w, int h)
    {
        var bmp = new byte[54 + w * h * 4];
        var s = bmp.AsSpan();
        "BM"u8.CopyTo(s);
        BinaryPrimitives.WriteInt32LittleEndian(s[2..], bmp.Length);
        BinaryPrimitives.WriteInt32LittleEndian(s[10..], 54);   // pixel data offset
        BinaryPrimitives.WriteInt32LittleEndian(s[14..], 40);   // BITMAPINFOHEADER
        BinaryPrimitives.WriteInt32LittleEndian(s[18..], w);
        BinaryPrimitives.WriteInt32LittleEndian(s[22..], h);    // positive: rows bottom-up
        BinaryPrimitives.WriteInt16LittleEndian(s[26..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(s[28..], 32);
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            var i = 54 + ((h - 1 - y) * w + x) * 4;
            bmp[i] = (byte)(m.Index == 0 ? 200 : 60);                 // blue
            bmp[i + 1] = (byte)((y0 + y) * 255 / m.Height);           // green
            bmp[i + 2] = (byte)((x0 + x) * 255 / m.Width);            // red
        }
        return bmp;
    }
}
