/*
 * Encrypts the values of secret global properties (names holding "secret" or "password") before
 * they are stored, and decrypts them on read. AES-GCM with a key derived from the
 * GLOBAL_SECRET_KEY environment variable; stored text is "enc:" + base64(nonce|tag|cipher).
 * Values without the prefix are read as they stand.
 */
using System.Security.Cryptography;
using System.Text;

namespace Persistence.Configuration;

public static class GlobalSecretProtector
{
    private const string Prefix = "enc:";

    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes(
        Environment.GetEnvironmentVariable("GLOBAL_SECRET_KEY") ?? "local-development-global-secret"));

    private static bool IsSecret(string name) =>
        name.Contains("secret", StringComparison.OrdinalIgnoreCase) || name.Contains("password", StringComparison.OrdinalIgnoreCase);

    public static string Protect(string name, string value)
    {
        if (!IsSecret(name) || string.IsNullOrEmpty(value)) return value;
        var plain = Encoding.UTF8.GetBytes(value);
        var blob = new byte[12 + 16 + plain.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using var aes = new AesGcm(Key, 16);
        aes.Encrypt(blob.AsSpan(0, 12), plain, blob.AsSpan(28), blob.AsSpan(12, 16));
        return Prefix + Convert.ToBase64String(blob);
    }

    public static string Unprotect(string name, string stored)
    {
        if (!stored.StartsWith(Prefix, StringComparison.Ordinal)) return stored;
        var blob = Convert.FromBase64String(stored[Prefix.Length..]);
        var plain = new byte[blob.Length - 28];
        using var aes = new AesGcm(Key, 16);
        aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plain);
        return Encoding.UTF8.GetString(plain);
    }
}
