/*
 * Generates random salts, connection IDs and passwords, and derives and compares PBKDF2-SHA256
 * password proofs. DeriveProof takes a base64 salt from NewSalt and an iteration count, and Verify
 * compares two proofs in constant time.
 */
using System.Security.Cryptography;
using System.Text;

namespace RemoteShare.Protocol;

public static class PasswordCrypto
{
    public const int DefaultIterations = 100_000;
    private const int SaltBytes = 16;
    private const int KeyBytes = 32;

    public static string NewSalt() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(SaltBytes));

    public static string DeriveProof(string password, string saltBase64, int iterations)
    {
        var salt = Convert.FromBase64String(saltBase64);
        // Both sides must use the same salt and iteration count to get matching 32-byte proofs.
        var pbkdf = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, KeyBytes);
        return Convert.ToBase64String(pbkdf);
    }

    public static bool Verify(string expectedProofBase64, string actualProofBase64)
    {
        var a = Convert.FromBase64String(expectedProofBase64);
        var b = Convert.FromBase64String(actualProofBase64);
        // Proofs of different lengths compare as false.
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    public static string NewConnectionId()
    {
        Span<byte> buf = stackalloc byte[4];
        RandomNumberGenerator.Fill(buf);
        // The modulo keeps the value to nine digits, and D9 zero-pads it, so 42 becomes 000000042.
        var value = BitConverter.ToUInt32(buf) % 1_000_000_000u;
        return value.ToString("D9");
    }

    public static string NewPassword(int length = 8)
    {
        // 32 characters, without l, o, 0 or 1.
        const string alphabet = "abcdefghijkmnpqrstuvwxyz23456789";
        Span<char> chars = stackalloc char[length];
        for (var i = 0; i < length; i++)
        {
            chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        }

        return new string(chars);
    }
}
