/*
 * Packs messages into frames of one type byte, a four-byte payload length and the payload, and
 * unpacks them again; the JSON helpers serialize a value to UTF-8 before Encode and deserialize a
 * payload taken from Decode.
 */
using System.Text.Json;

namespace RemoteShare.Protocol;

public static class Frame
{
    public const int HeaderSize = 1 + 4;

    public static byte[] Encode(MessageType type, ReadOnlySpan<byte> payload)
    {
        var result = new byte[HeaderSize + payload.Length];
        result[0] = (byte)type;
        // The length is written in the machine's byte order, so both ends must use the same
        // endianness.
        BitConverter.TryWriteBytes(result.AsSpan(1, 4), payload.Length);
        payload.CopyTo(result.AsSpan(HeaderSize));
        return result;
    }

    public static byte[] EncodeJson<T>(MessageType type, T value) =>
        Encode(type, JsonSerializer.SerializeToUtf8Bytes(value));

    public static (MessageType Type, ReadOnlyMemory<byte> Payload) Decode(ReadOnlyMemory<byte> message)
    {
        if (message.Length < HeaderSize)
            throw new InvalidDataException("Frame shorter than header.");
        var type = (MessageType)message.Span[0];
        var length = BitConverter.ToInt32(message.Span.Slice(1, 4));
        // Bytes after the declared payload length are ignored, and the returned payload is a slice
        // of the input rather than a copy.
        if (length < 0 || HeaderSize + length > message.Length)
            throw new InvalidDataException("Frame length mismatch.");
        return (type, message.Slice(HeaderSize, length));
    }

    public static T DecodeJson<T>(ReadOnlyMemory<byte> payload) =>
        JsonSerializer.Deserialize<T>(payload.Span) ?? throw new InvalidDataException($"Null JSON for {typeof(T).Name}.");
}
