using System.Security.Cryptography;
using RemoteShare.App.Net;
using RemoteShare.Protocol;

namespace RemoteShare.Tests;

public class FrameTests
{
    [Fact]
    public void JsonMessageRoundTrips()
    {
        var bytes = Frame.EncodeJson(MessageType.ConnectResult, new ConnectResultMsg(false, "No such host"));
        var (type, payload) = Frame.Decode(bytes);
        Assert.Equal(MessageType.ConnectResult, type);
        Assert.Equal(new ConnectResultMsg(false, "No such host"), Frame.DecodeJson<ConnectResultMsg>(payload));
    }

    [Fact]
    public void ShortOrMismatchedFramesAreRefused()
    {
        // Both inputs must throw InvalidDataException: a bare three-byte buffer, and a valid frame
        // with its last byte cut off.
        Assert.Throws<InvalidDataException>(() => Frame.Decode(new byte[] { 20, 0, 0 }));
        var frame = Frame.Encode(MessageType.FrameEnd, new byte[] { 1, 2, 3 });
        Assert.Throws<InvalidDataException>(() => Frame.Decode(frame.AsMemory(0, frame.Length - 1)));
    }
}

public class PasswordCryptoTests
{
    [Fact]
    public void OnlyTheRightPasswordsProofVerifies()
    {
        var salt = PasswordCrypto.NewSalt();
        var expected = PasswordCrypto.DeriveProof("secret", salt, PasswordCrypto.DefaultIterations);
        Assert.True(PasswordCrypto.Verify(expected, PasswordCrypto.DeriveProof("secret", salt, PasswordCrypto.DefaultIterations)));
        // A proof from a password that differs only in case must not verify, so passwords are case
        // sensitive.
        Assert.False(PasswordCrypto.Verify(expected, PasswordCrypto.DeriveProof("Secret", salt, PasswordCrypto.DefaultIterations)));
    }

    [Fact]
    public void IdsAreNineDigitsAndPasswordsUseTheAlphabet()
    {
        Assert.Matches("^[0-9]{9}$", PasswordCrypto.NewConnectionId());
        // The password alphabet leaves out l, o, 0 and 1. A password is exactly eight characters.
        Assert.Matches("^[a-km-np-z2-9]{8}$", PasswordCrypto.NewPassword());
    }
}

public class SessionCryptoTests
{
    /// <summary>
    /// Each side establishes with the other's public key. The default passwords match, so both
    /// derive the same AES key.
    /// </summary>
    private static (SessionCrypto, SessionCrypto) Pair(string passwordA = "pw", string passwordB = "pw")
    {
        var a = new SessionCrypto();
        var b = new SessionCrypto();
        a.Establish(b.PublicKeyBase64, passwordA);
        b.Establish(a.PublicKeyBase64, passwordB);
        return (a, b);
    }

    [Fact]
    public void PeersThatSwapKeysRoundTrip()
    {
        var (a, b) = Pair();
        Assert.Equal("hello"u8.ToArray(), b.Decrypt(a.Encrypt("hello"u8)));
    }

    [Fact]
    public void TamperedPacketIsRefused()
    {
        var (a, b) = Pair();
        var packet = a.Encrypt("hello"u8);
        // The last byte belongs to the ciphertext, which comes after the nonce and tag. Flipping
        // one bit of it must fail the tag check.
        packet[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => b.Decrypt(packet));
    }

    [Fact]
    public void PeersWithDifferentPasswordsCannotReadEachOther()
    {
        var (a, b) = Pair("right", "wrong");
        // The ECDH exchange is the same, but different passwords give different PBKDF2 secrets and
        // so different keys.
        Assert.ThrowsAny<CryptographicException>(() => b.Decrypt(a.Encrypt("hello"u8)));
    }

    [Fact]
    public void EncryptBeforeEstablishThrows() =>
        Assert.Throws<InvalidOperationException>(() => new SessionCrypto().Encrypt("hello"u8));
}

public class BinaryCodecTests
{
    [Fact]
    public void TileRoundTrips()
    {
        var (x, y, w, h, jpeg) = BinaryCodec.DecodeTile(BinaryCodec.EncodeTilePayload(64, 128, 32, 16, new byte[] { 9, 8, 7 }));
        Assert.Equal((64, 128, 32, 16), (x, y, w, h));
        Assert.Equal(new byte[] { 9, 8, 7 }, jpeg.ToArray());
    }

    [Fact]
    public void FileChunkRoundTrips()
    {
        var (id, offset, data) = BinaryCodec.DecodeFileChunk(BinaryCodec.EncodeFileChunkPayload("transfer-1", 49152, new byte[] { 1, 2 }));
        Assert.Equal(("transfer-1", 49152L), (id, offset));
        Assert.Equal(new byte[] { 1, 2 }, data.ToArray());
    }
}
