using System.Buffers.Binary;
using System.Text;

namespace RemoteShare.App.Net;

/// <summary>
/// Packs bulky data payloads (tiles / file chunks) as a small binary header + raw bytes, so they
/// avoid JSON+base64 bloat and get encrypted as a single blob. Layout:
/// tile  : x,y,w,h (4×i32 LE) | jpeg bytes
/// chunk : namelen (i16 LE) | utf8 name | offset (i64 LE) | raw bytes
/// </summary>
public static class BinaryCodec
{
    public static byte[] EncodeTilePayload(int x, int y, int w, int h, ReadOnlySpan<byte> jpeg)
    {
        var result = new byte[16 + jpeg.Length];
        var span = result.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(span[0..4], x);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..8], y);
        BinaryPrimitives.WriteInt32LittleEndian(span[8..12], w);
        BinaryPrimitives.WriteInt32LittleEndian(span[12..16], h);
        jpeg.CopyTo(span[16..]);
        return result;
    }

    public static (int x, int y, int w, int h, ReadOnlyMemory<byte> jpeg) DecodeTile(ReadOnlyMemory<byte> payload)
    {
        var span = payload.Span;
        var x = BinaryPrimitives.ReadInt32LittleEndian(span[0..4]);
        var y = BinaryPrimitives.ReadInt32LittleEndian(span[4..8]);
        var w = BinaryPrimitives.ReadInt32LittleEndian(span[8..12]);
        var h = BinaryPrimitives.ReadInt32LittleEndian(span[12..16]);
        return (x, y, w, h, payload[16..]);
    }

    public static byte[] EncodeFileChunkPayload(string transferId, long offset, ReadOnlySpan<byte> data)
    {
        var name = Encoding.UTF8.GetBytes(transferId);
        var result = new byte[2 + name.Length + 8 + data.Length];
        var span = result.AsSpan();
        BinaryPrimitives.WriteInt16LittleEndian(span[0..2], (short)name.Length);
        name.CopyTo(span[2..]);
        int idx = 2 + name.Length;
        BinaryPrimitives.WriteInt64LittleEndian(span[idx..(idx + 8)], offset);
        data.CopyTo(span[(idx + 8)..]);
        return result;
    }

    public static (string transferId, long offset, ReadOnlyMemory<byte> data) DecodeFileChunk(ReadOnlyMemory<byte> payload)
    {
        var span = payload.Span;
        int nameLen = BinaryPrimitives.ReadInt16LittleEndian(span[0..2]);
        var name = Encoding.UTF8.GetString(span[2..(2 + nameLen)]);
        int idx = 2 + nameLen;
        var offset = BinaryPrimitives.ReadInt64LittleEndian(span[idx..(idx + 8)]);
        return (name, offset, payload[(idx + 8)..]);
    }
}
