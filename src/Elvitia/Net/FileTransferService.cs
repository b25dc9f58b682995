using System.Collections.Concurrent;
using System.IO;
using RemoteShare.Protocol;

namespace RemoteShare.App.Net;

/// <summary>
/// Events for transfers in both directions. Handlers run on whichever thread raises them, which is
/// the receive loop or a streaming worker, so UI subscribers must marshal themselves.
/// </summary>
public sealed class FileTransferEvents
{
    public event Action<string, string, long>? IncomingOffer;   // transferId, name, size
    public event Action<string, long, long>? Progress;          // transferId, done, total
    public event Action<string, string>? Completed;             // transferId, savedPath
    public event Action<string, string>? Failed;                // transferId, reason

    internal void RaiseOffer(string id, string name, long size) => IncomingOffer?.Invoke(id, name, size);
    internal void RaiseProgress(string id, long done, long total) => Progress?.Invoke(id, done, total);
    internal void RaiseCompleted(string id, string path) => Completed?.Invoke(id, path);
    internal void RaiseFailed(string id, string reason) => Failed?.Invoke(id, reason);
}

/// <summary>
/// Sends and receives files over the encrypted channel. Works the same for both roles: a sender
/// offers, the peer accepts (choosing a download directory), then the sender streams chunks.
/// </summary>
public sealed class FileTransferService
{
    /// <summary>
    /// Each chunk travels as one data frame: a 100 MB file goes out as 2134 frames (104857600 /
    /// 49152 = 2133.3, rounded up).
    /// </summary>
    private const int ChunkSize = 48 * 1024;   // bulk binary frame

    private readonly RelayConnection _conn;
    public FileTransferEvents Events { get; } = new();

    private sealed class Incoming
    {
        public required string FileName;
        public required long Size;
        public FileStream? Stream;
        public long Received;
    }

    private readonly ConcurrentDictionary<string, Incoming> _incoming = new();
    private string _downloadDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    private readonly ConcurrentDictionary<string, string> _pendingOutgoing = new(); // transferId → source path

    public FileTransferService(RelayConnection conn) => _conn = conn;

    public void SetDownloadDir(string dir) => _downloadDir = dir;

    public async Task SendFileAsync(string path, CancellationToken ct)
    {
        var info = new FileInfo(path);
        var transferId = Guid.NewGuid().ToString("N");
        _pendingOutgoing[transferId] = path; // stream once peer accepts (which can come back before the send returns)
        await _conn.SendDataJsonAsync(MessageType.FileOffer, new FileOfferMsg(transferId, info.Name, info.Length), ct);
    }

    /// <summary>
    /// Runs on a worker once the peer accepts. Progress is raised after every chunk, and a failure
    /// is reported locally before the peer is told.
    /// </summary>
    private async Task StreamFileAsync(string transferId, string path, CancellationToken ct)
    {
        try
        {
            await using var fs = File.OpenRead(path);
            long total = fs.Length, offset = 0;
            var buffer = new byte[ChunkSize];
            int read;
            while ((read = await fs.ReadAsync(buffer, ct)) > 0)
            {
                var data = BinaryCodec.EncodeFileChunkPayload(transferId, offset, buffer.AsSpan(0, read));
                await _conn.SendDataAsync(MessageType.FileChunk, data, ct);
                offset += read;
                Events.RaiseProgress(transferId, offset, total);
            }
            await _conn.SendDataJsonAsync(MessageType.FileComplete, new FileCompleteMsg(transferId), ct);
            Events.RaiseCompleted(transferId, path);
        }
        catch (Exception ex)
        {
            Events.RaiseFailed(transferId, ex.Message);   // first: this send fails too when the link is lost
            await _conn.SendDataJsonAsync(MessageType.FileError, new FileErrorMsg(transferId, ex.Message), ct);
        }
    }

    /// <summary>Accept an incoming transfer and open the destination file.</summary>
    public async Task AcceptAsync(string transferId, CancellationToken ct)
    {
        // An unknown id, or one already rejected, is ignored.
        if (!_incoming.TryGetValue(transferId, out var inc)) return;
        Directory.CreateDirectory(_downloadDir);
        var safeName = MakeSafeFileName(inc.FileName);
        // Never overwrites an existing file; a free name is picked instead.
        var dest = UniquePath(Path.Combine(_downloadDir, safeName));
        inc.Stream = File.Create(dest);
        // From here FileName holds the full destination path, which is what Completed reports.
        inc.FileName = dest;
        await _conn.SendDataJsonAsync(MessageType.FileAccept, new FileAcceptMsg(transferId), ct);
    }

    public Task RejectAsync(string transferId, CancellationToken ct)
    {
        _incoming.TryRemove(transferId, out _);
        return _conn.SendDataJsonAsync(MessageType.FileReject, new FileRejectMsg(transferId, "Declined by user"), ct);
    }

    /// <summary>Handle inbound transfer messages from the peer.</summary>
    public async Task HandleAsync(MessageType type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        switch (type)
        {
            case MessageType.FileOffer:
            {
                var m = Frame.DecodeJson<FileOfferMsg>(payload);
                // Nothing touches the disk yet; the stream is opened only when the user accepts.
                _incoming[m.TransferId] = new Incoming { FileName = m.FileName, Size = m.Size };
                Events.RaiseOffer(m.TransferId, m.FileName, m.Size);
                break;
            }
            case MessageType.FileAccept:
            {
                var m = Frame.DecodeJson<FileAcceptMsg>(payload);
                // TryRemove means a duplicate accept starts no second stream, and accepts for ids
                // this side never offered are ignored.
                if (_pendingOutgoing.TryRemove(m.TransferId, out var path))
                    _ = Task.Run(() => StreamFileAsync(m.TransferId, path, ct), ct);
                break;
            }
            case MessageType.FileReject:
            {
                var m = Frame.DecodeJson<FileRejectMsg>(payload);
                _pendingOutgoing.TryRemove(m.TransferId, out _);
                Events.RaiseFailed(m.TransferId, m.Reason ?? "Rejected");
                break;
            }
            case MessageType.FileChunk:
            {
                var (transferId, offset, data) = BinaryCodec.DecodeFileChunk(payload);
                // Chunks for unknown ids, or arriving before acceptance opened the stream, are
                // dropped.
                if (!_incoming.TryGetValue(transferId, out var inc) || inc.Stream is not { } fs) break;
                // Example: size 100, offset 96, 8 bytes: 8 > 100 - 96, so the transfer is aborted.
                // An empty chunk at offset == size still passes.
                if (offset < 0 || offset > inc.Size || data.Length > inc.Size - offset)
                {
                    // Only the path that removes the entry disposes the stream, so it is disposed
                    // once.
                    if (_incoming.TryRemove(transferId, out _)) await fs.DisposeAsync();
                    Events.RaiseFailed(transferId, "Received data beyond the offered file size");
                    break;
                }
                // In-order chunks already sit at the stream position, so the seek is skipped.
                if (fs.Position != offset) fs.Seek(offset, SeekOrigin.Begin);
                await fs.WriteAsync(data, ct);
                inc.Received += data.Length;
                Events.RaiseProgress(transferId, inc.Received, inc.Size);
                break;
            }
            case MessageType.FileComplete:
            {
                var m = Frame.DecodeJson<FileCompleteMsg>(payload);
                // Removing first makes a repeated complete find nothing and do nothing.
                if (!_incoming.TryRemove(m.TransferId, out var inc)) break;
                // A complete for an offer never accepted has no stream and raises no event.
                if (inc.Stream is { } fs)
                {
                    await fs.FlushAsync(ct);
                    await fs.DisposeAsync();       // flush to DISK before reporting success
                    Events.RaiseCompleted(m.TransferId, inc.FileName);
                }
                break;
            }
            case MessageType.FileError:
            {
                var m = Frame.DecodeJson<FileErrorMsg>(payload);
                if (_incoming.TryRemove(m.TransferId, out var inc) && inc.Stream is { } fs)
                    await fs.DisposeAsync();
                Events.RaiseFailed(m.TransferId, m.Reason);
                break;
            }
        }
    }

    private static string MakeSafeFileName(string name)
    {
        // Every character invalid in a file name, path separators among them, becomes '_'; a blank
        // result falls back to received.bin.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "received.bin" : name;
    }

    /// <summary>
    /// If "report.pdf" exists this tries "report (1).pdf", then "report (2).pdf", until a name is
    /// free.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        var i = 1;
        while (true)
        {
            var candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
            i++;
        }
    }
}
