using System.Text.Json;
using System.Threading.Channels;
using RemoteShare.App.Net;
using RemoteShare.Protocol;
using RemoteShare.Stubs;

namespace RemoteShare.Tests;

/// <summary>One end of a relay link, wired as the app wires it: file messages go to FileTransferService.</summary>
internal sealed class Peer : IDisposable
{
    /// <summary>
    /// Lazy lets one relay serve every test in the process. Port 0 lets the OS choose a free port,
    /// and app.Urls holds the bound address once the relay has started.
    /// </summary>
    private static readonly Lazy<Task<string>> RelayUrl = new(async () =>
    {
        var app = await RelayServer.StartAsync(["--urls", "http://127.0.0.1:0"]);
        return app.Urls.First().Replace("http", "ws") + "/";
    });

    /// <summary>
    /// The inbox is unbounded, so TryWrite in the receive handler never waits and never drops a
    /// message.
    /// </summary>
    private readonly Channel<(MessageType Type, byte[] Payload)> _inbox = Channel.CreateUnbounded<(MessageType, byte[])>();
    public readonly RelayConnection Conn = new();
    public readonly FileTransferService Files;

    private Peer()
    {
        Files = new FileTransferService(Conn);
        Conn.MessageReceived += async (type, payload) =>
        {
            // File messages go straight to Files and never reach the inbox, so NextAsync cannot
            // wait for them.
            if (type is >= MessageType.FileOffer and <= MessageType.FileError) await Files.HandleAsync(type, payload, default);
            else _inbox.Writer.TryWrite((type, payload.ToArray()));
        };
    }

    public static async Task<Peer> ConnectAsync()
    {
        var peer = new Peer();
        await peer.Conn.ConnectAsync(await RelayUrl.Value, default);
        return peer;
    }

    /// <summary>A registered host and a viewer that the relay has joined to it.</summary>
    public static async Task<(Peer Host, Peer Viewer)> PairAsync()
    {
        var host = await ConnectAsync();
        var id = PasswordCrypto.NewConnectionId();
        await host.Conn.SendJsonAsync(MessageType.RegisterHost, new RegisterHostMsg(id), default);
        // The viewer connects only after the host is registered. Otherwise the relay could handle
        // the ConnectRequest first and refuse it as not online.
        await host.NextAsync(MessageType.RegisterHostResult);
        var viewer = await ConnectAsync();
        await viewer.Conn.SendJsonAsync(MessageType.ConnectRequest, new ConnectRequestMsg(id), default);
        Assert.True(Frame.DecodeJson<ConnectResultMsg>(await viewer.NextAsync(MessageType.ConnectResult)).Ok);
        // The host has to see PeerJoined before the pair is returned, so the relay has linked both
        // sides before any test sends.
        await host.NextAsync(MessageType.PeerJoined);
        return (host, viewer);
    }

    public async Task<byte[]> NextAsync(MessageType type)
    {
        // Each call gives up after 10 seconds with OperationCanceledException instead of hanging
        // the run. Messages of other types read while waiting are dropped.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var (t, payload) = await _inbox.Reader.ReadAsync(timeout.Token);
            if (t == type) return payload;
        }
    }

    public void Dispose() => Conn.Dispose();
}

public class RelayConnectionTests
{
    [Fact]
    public async Task ControlFrameArrivesInClear()
    {
        var (host, viewer) = await Peer.PairAsync();
        using (host) using (viewer)
        {
            // No Crypto is set on either side, and a control frame must still arrive unchanged.
            await viewer.Conn.SendJsonAsync(MessageType.AuthRequest, new AuthRequestMsg("cHJvb2Y="), default);
            Assert.Equal(new AuthRequestMsg("cHJvb2Y="), Frame.DecodeJson<AuthRequestMsg>(await host.NextAsync(MessageType.AuthRequest)));
        }
    }

    [Fact]
    public async Task DataFrameArrivesDecryptedOnceBothSidesSetCrypto()
    {
        var (host, viewer) = await Peer.PairAsync();
        using (host) using (viewer)
        {
            var (hostCrypto, viewerCrypto) = (new SessionCrypto(), new SessionCrypto());
            hostCrypto.Establish(viewerCrypto.PublicKeyBase64, "pw");
            viewerCrypto.Establish(hostCrypto.PublicKeyBase64, "pw");
            (host.Conn.Crypto, viewer.Conn.Crypto) = (hostCrypto, viewerCrypto);

            await viewer.Conn.SendDataJsonAsync(MessageType.MouseMove, new MouseMoveMsg(0.25, 0.75), default);
            Assert.Equal(new MouseMoveMsg(0.25, 0.75), Frame.DecodeJson<MouseMoveMsg>(await host.NextAsync(MessageType.MouseMove)));
        }
    }

    [Fact]
    public async Task ConnectRequestForUnknownIdIsRefused()
    {
        using var viewer = await Peer.ConnectAsync();
        // This ID was never registered. The result must carry Ok false and a non-empty reason.
        await viewer.Conn.SendJsonAsync(MessageType.ConnectRequest, new ConnectRequestMsg("no-such-host"), default);
        var result = Frame.DecodeJson<ConnectResultMsg>(await viewer.NextAsync(MessageType.ConnectResult));
        Assert.False(result.Ok);
        Assert.NotEmpty(result.Reason);
    }

    [Fact]
    public async Task WhenOneSideClosesTheOtherGetsPeerLeft()
    {
        var (host, viewer) = await Peer.PairAsync();
        using (host)
        {
            // Closing the viewer's connection must make the relay send PeerLeft to the host.
            viewer.Dispose();
            await host.NextAsync(MessageType.PeerLeft);
        }
    }
}

public class FileTransferServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder,
    /// deleted with its contents in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static Task<T> When<T>(Action<TaskCompletionSource<T>> wire)
    {
        // Continuations run asynchronously, so the awaiting test does not run inside the event
        // handler that completes the task.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        wire(done);
        // A missing event fails the test with a TimeoutException after 10 seconds.
        return done.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task AcceptedFileIsSavedEqualToTheSource()
    {
        var (host, viewer) = await Peer.PairAsync();
        using (host) using (viewer)
        {
            var source = Path.Combine(_dir, "source.bin");
            // The content varies byte by byte (i * 7 wrapping at 256), so a chunk written at the
            // wrong offset changes the saved file.
            File.WriteAllBytes(source, Enumerable.Range(0, 100_000).Select(i => (byte)(i * 7)).ToArray());
            host.Files.SetDownloadDir(Path.Combine(_dir, "downloads"));
            host.Files.Events.IncomingOffer += (id, _, _) => _ = host.Files.AcceptAsync(id, default);
            var progress = 0L;
            host.Files.Events.Progress += (_, done, _) => progress = done;
            var saved = When<string>(t => host.Files.Events.Completed += (_, path) => t.TrySetResult(path));
            var sent = When<string>(t => viewer.Files.Events.Completed += (_, path) => t.TrySetResult(path));

            await viewer.Files.SendFileAsync(source, default);

            // On the sender, Completed reports the source path. On the receiver, it reports the
            // path of the saved copy.
            Assert.Equal(source, await sent);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(await saved));
            // The last progress report must equal the full size of 100,000 bytes.
            Assert.Equal(100_000, progress);
        }
    }

    [Fact]
    public async Task RejectReachesTheSenderAsFailed()
    {
        var (host, viewer) = await Peer.PairAsync();
        using (host) using (viewer)
        {
            var source = Path.Combine(_dir, "source.txt");
            File.WriteAllText(source, "not wanted");
            host.Files.Events.IncomingOffer += (id, _, _) => _ = host.Files.RejectAsync(id, default);
            var failed = When<string>(t => viewer.Files.Events.Failed += (_, reason) => t.TrySetResult(reason));

            await viewer.Files.SendFileAsync(source, default);

            Assert.Equal("Declined by user", await failed);
        }
    }

    [Fact]
    public async Task ConnectionLostWhileStreamingReachesTheSenderAsFailed()
    {
        var (host, viewer) = await Peer.PairAsync();
        // Only the host is disposed at the end. The viewer is closed in the middle of the test.
        using (host)
        {
            var source = Path.Combine(_dir, "source.txt");
            File.WriteAllText(source, "never sent");
            var offered = When<string>(t => host.Files.Events.IncomingOffer += (id, _, _) => t.TrySetResult(id));
            var failed = When<string>(t => viewer.Files.Events.Failed += (_, reason) => t.TrySetResult(reason));

            await viewer.Files.SendFileAsync(source, default);
            // The accept is built by hand and given to the sender after its connection is closed.
            // Streaming then starts on a dead link and must be reported as Failed.
            var accept = JsonSerializer.SerializeToUtf8Bytes(new FileAcceptMsg(await offered));
            viewer.Dispose();
            await viewer.Files.HandleAsync(MessageType.FileAccept, accept, default);

            Assert.NotEmpty(await failed);
        }
    }

    [Fact]
    public async Task ChunkBeyondTheOfferedSizeFailsTheTransfer()
    {
        var (host, viewer) = await Peer.PairAsync();
        using (host) using (viewer)
        {
            host.Files.SetDownloadDir(_dir);
            host.Files.Events.IncomingOffer += (id, _, _) => _ = host.Files.AcceptAsync(id, default);
            var failed = When<string>(t => host.Files.Events.Failed += (_, reason) => t.TrySetResult(reason));

            // The offer announces 10 bytes, and a 20-byte chunk at offset 0 then runs past that
            // size. The receiver must fail with a reason that contains "beyond".
            await viewer.Conn.SendDataJsonAsync(MessageType.FileOffer, new FileOfferMsg("t1", "small.bin", 10), default);
            await viewer.Conn.SendDataAsync(MessageType.FileChunk, BinaryCodec.EncodeFileChunkPayload("t1", 0, new byte[20]), default);

            Assert.Contains("beyond", await failed);
        }
    }
}
