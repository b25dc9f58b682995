using System.Security.Cryptography;
using System.Text;

namespace RemoteShare.Protocol;

/// <summary>
/// ECDH (P-256) key agreement bound to the session password + AES-GCM for the post-auth frame stream.
/// </summary>
public sealed class SessionCrypto : IDisposable
{
    private readonly ECDiffieHellman _ecdh;
    private AesGcm? _aes;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public SessionCrypto()
    {
        _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    }

    public string PublicKeyBase64 => Convert.ToBase64String(_ecdh.PublicKey.ExportSubjectPublicKeyInfo());

    public bool Ready => _aes is not null;

    /// <summary>
    /// Derives the key from the agreement and the session password (stretched, salted with both public
    /// keys), so that a relay that swaps in its own public key, not knowing the password, cannot derive it.
    /// </summary>
    public void Establish(string peerPublicKeyBase64, string password)
    {
        // The curve comes from the imported key, whatever the default curve of Create is.
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(peerPublicKeyBase64), out _);
        // Ordinal sorting gives both peers the same salt, whichever key is their own. Unsorted,
        // each side would join the keys in its own order and derive a different key.
        string[] keys = [PublicKeyBase64, peerPublicKeyBase64];
        Array.Sort(keys, StringComparer.Ordinal);
        byte[] secret = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), Encoding.ASCII.GetBytes(keys[0] + keys[1]),
            PasswordCrypto.DefaultIterations, HashAlgorithmName.SHA256, 32);
        // The PBKDF2 output keys the HMAC over the shared secret. A peer with the wrong password
        // gets a different AES key, and its packets fail the tag check.
        byte[] key = _ecdh.DeriveKeyFromHmac(peer.PublicKey, HashAlgorithmName.SHA256, secret);
        _aes = new AesGcm(key, TagSize);
    }

    public byte[] Encrypt(ReadOnlySpan<byte> plaintext)
    {
        if (_aes is null)
        {
            throw new InvalidOperationException("Crypto not established.");
        }

        // Every packet gets a fresh random nonce, because GCM must never use the same nonce twice
        // under one key.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] ciphertext = new byte[plaintext.Length];
        byte[] tag = new byte[TagSize];

        _aes.Encrypt(nonce, plaintext, ciphertext, tag);

        // The layout is nonce (12) | tag (16) | ciphertext. For example, a 5-byte plaintext gives
        // a 33-byte packet.
        byte[] output = new byte[NonceSize + TagSize + ciphertext.Length];
        nonce.CopyTo(output.AsSpan(0));
        tag.CopyTo(output.AsSpan(NonceSize));
        ciphertext.CopyTo(output.AsSpan(NonceSize + TagSize));
        return output;
    }

    public byte[] Decrypt(ReadOnlySpan<byte> packet)
    {
        if (_aes is null)
        {
            throw new InvalidOperationException("Crypto not established.");
        }

        // Slicing a packet shorter than 28 bytes throws. A changed tag or ciphertext makes Decrypt
        // throw a CryptographicException.
        ReadOnlySpan<byte> nonce = packet[..NonceSize];
        ReadOnlySpan<byte> tag = packet.Slice(NonceSize, TagSize);
        ReadOnlySpan<byte> ciphertext = packet[(NonceSize + TagSize)..];

        byte[] plaintext = new byte[ciphertext.Length];
        _aes.Decrypt(nonce, ciphertext, tag, plaintext);
        return plaintext;
    }

    public void Dispose()
    {
        _aes?.Dispose();
        _ecdh.Dispose();
    }
}
