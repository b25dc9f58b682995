using System.Net.WebSockets;
using System.Text.Json;
using RemoteShare.Protocol;

namespace RemoteShare.App.Net;

/// <summary>
/// One WebSocket link to the relay, one <see cref="Frame"/> per binary message. Control frames travel
/// in clear; data frames (types 20-99) are sealed with <see cref="Crypto"/> once it is set, and opened
/// on arrival once it is ready. Handlers run one after the other; sends are serialised.
/// </summary>
public sealed class RelayConnection : IDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// 0 while open. Set to 1 by whichever comes first, the receive loop ending or Dispose, so
    /// Closed fires at most once.
    /// </summary>
    private int _closed;

    public event Func<MessageType, ReadOnlyMemory<byte>, Task>? MessageReceived;
    public event Action<Exception?>? Closed;

    public SessionCrypto? Crypto { get; set; }

    public async Task ConnectAsync(string relayUrl, CancellationToken ct)
    {
        await _ws.ConnectAsync(new Uri(relayUrl), ct);
        // Detached loop: its failures surface only through Closed.
        _ = Task.Run(ReceiveLoopAsync);
    }

    /// <summary>Control frame (relay, auth, key exchange): always in clear.</summary>
    public Task SendJsonAsync<T>(MessageType type, T value, CancellationToken ct) =>
        SendFrameAsync(Frame.EncodeJson(type, value), ct);

    public Task SendDataJsonAsync<T>(MessageType type, T value, CancellationToken ct) =>
        SendDataAsync(type, JsonSerializer.SerializeToUtf8Bytes(value), ct);

    /// <summary>Data frame: encrypted once <see cref="Crypto"/> is set.</summary>
    public Task SendDataAsync(MessageType type, byte[] payload, CancellationToken ct) =>
        SendFrameAsync(Frame.Encode(type, Crypto is { } crypto ? crypto.Encrypt(payload) : payload), ct);

    private async Task SendFrameAsync(byte[] frame, CancellationToken ct)
    {
        // ClientWebSocket allows one outstanding send; the lock keeps file chunks from a worker
        // and UI input from interleaving.
        await _sendLock.WaitAsync(ct);
        try { await _ws.SendAsync(frame, WebSocketMessageType.Binary, true, ct); }
        finally { _sendLock.Release(); }
    }

    private async Task ReceiveLoopAsync()
    {
        Exception? error = null;
        try
        {
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (true)
            {
                // One buffer is reused per message; fragments are joined until EndOfMessage.
                message.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await _ws.ReceiveAsync(buffer, _cts.Token);
                    // A close frame ends the loop, and Closed is raised with a null error.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                var (type, payload) = Frame.Decode(message.ToArray());
                // Types 20–99 are data frames. They are decrypted only once Crypto is Ready,
                // otherwise passed through as received.
                if ((byte)type is >= 20 and < 100 && Crypto is { Ready: true } crypto)
                    payload = crypto.Decrypt(payload.Span);
                // Awaited, so the next message is not read until this handler finishes.
                if (MessageReceived is { } handler) await handler(type, payload);
            }
        }
        catch (Exception ex) { error = ex; }
        finally
        {
            if (Interlocked.Exchange(ref _closed, 1) == 0) Closed?.Invoke(error);
        }
    }

    /// <summary>Closes the link on purpose: <see cref="Closed"/> is not raised for it.</summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref _closed, 1);
        _cts.Cancel();
        _ws.Dispose();
        _cts.Dispose();
    }
}
