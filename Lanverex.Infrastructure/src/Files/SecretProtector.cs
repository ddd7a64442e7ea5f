using System.Security.Cryptography;
using Lanverex.Application.Abstractions;
using Lanverex.Infrastructure.Security;

namespace Lanverex.Infrastructure.Files;

/// <summary>AES-256-GCM con la clave del servidor (derivada de su secreto interno vía SHA-256).
/// Formato: nonce(12) + tag(16) + cifrado, en Base64. Lo que se filtra de una copia de la
/// configuración no se puede leer sin el secreto del servidor.</summary>
internal sealed class SecretProtector(ServerSecrets secrets) : ISecretProtector
{
    /// <summary>
    /// The key is rebuilt on each call from the server secret plus a fixed label. Changing either
    /// one makes stored values unreadable.
    /// </summary>
    private byte[] Key => SHA256.HashData([.. secrets.PinLookupKey, .. "lanverex.secrets"u8]);

    public string Protect(string plain)
    {
        // A fresh random nonce on every call, so the same plaintext never gives the same output.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] data = System.Text.Encoding.UTF8.GetBytes(plain);
        byte[] cipher = new byte[data.Length];
        byte[] tag = new byte[16];
        using var gcm = new AesGcm(Key, 16);
        gcm.Encrypt(nonce, data, cipher, tag);
        return Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    public string Unprotect(string protectedValue)
    {
        byte[] blob = Convert.FromBase64String(protectedValue);
        // 28 is the 12-byte nonce plus the 16-byte tag; shorter input throws. Decrypt throws if
        // the tag does not match, for example with a wrong key or altered data.
        byte[] plain = new byte[blob.Length - 28];
        using var gcm = new AesGcm(Key, 16);
        gcm.Decrypt(blob[..12], blob[28..], blob[12..28], plain);
        return System.Text.Encoding.UTF8.GetString(plain);
    }
}
