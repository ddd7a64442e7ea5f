using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Lanverex.Licensing;

/// <summary>
/// Encryption of backups (Models.Backup.BackupModel.AppBackup.Export) with its own
/// random key, so transferring the file to another machine does not expose it.
/// Designed to stream 1 MB chunks; AES-GCM authenticates each chunk:
/// tampering with the file prevents decryption.
///
/// Key custody (Rec. 2): the key may be escrowed: the customer uploads the key
/// wrapped with a public key embedded in the program; only our offline escrow
/// private key can recover it in case of loss, without us holding keys of anyone's.
/// </summary>
public static class BackupCrypto
{
    /// <summary>
    /// Five-byte file signature. Both DecryptAsync and IsEncryptedAsync compare it byte for byte
    /// against the start of the stream.
    /// </summary>
    private static readonly byte[] Magic = "NXBK1"u8.ToArray(); // LanveRex BacK
    /// <summary>
    /// 1 &lt;&lt; 20 = 1,048,576 bytes of plaintext per chunk.
    /// </summary>
    private const int ChunkSize = 1 << 20;

    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(32);

    public static async Task EncryptAsync(Stream input, Stream output, byte[] key,
        CancellationToken ct = default)
    {
        // The second argument fixes the authentication tag at 16 bytes, so every chunk stores a
        // 16-byte tag.
        using var aes = new AesGcm(key, 16);
        await output.WriteAsync(Magic, ct);
        // The chunk size is stored in the header, but readers skip it and rely on each chunk's own
        // length field instead.
        await WriteInt(output, ChunkSize, ct);

        var buffer = new byte[ChunkSize];
        int read;
        // ReadFull returns less than ChunkSize only at the end of the input, so only the last
        // chunk can be short. Empty input produces just the header.
        while ((read = await ReadFull(input, buffer, ct)) > 0)
        {
            // Each chunk gets a fresh random 12-byte nonce, so no nonce repeats under this key.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var cipher = new byte[read];
            var tag = new byte[16];
            aes.Encrypt(nonce, buffer.AsSpan(0, read), cipher, tag);
            await output.WriteAsync(nonce, ct);
            // Each chunk is laid out as nonce (12), length (4, little-endian), tag (16), then
            // ciphertext. That is 32 bytes of overhead per chunk.
            await WriteInt(output, read, ct);
            await output.WriteAsync(tag, ct);
            await output.WriteAsync(cipher, ct);
        }
    }

    /// <exception cref="LicenseException">I./O., format, or key errors</exception>
    public static async Task DecryptAsync(Stream input, Stream output, byte[] key,
        CancellationToken ct = default)
    {
        var magic = new byte[Magic.Length];
        if (await ReadFull(input, magic, ct) != magic.Length ||
            !magic.AsSpan().SequenceEqual(Magic))
            throw new LicenseException("backup.format",
                "El archivo no es un respaldo cifrado de este programa.");
        await ReadInt(input, ct); // chunk size

        using var aes = new AesGcm(key, 16);
        var nonce = new byte[12];
        var tag = new byte[16];
        // The loop ends when fewer than 12 bytes remain.
        while (await ReadFull(input, nonce, ct) == 12)
        {
            var length = await ReadInt(input, ct);
            // The cap is 64 × 1,048,576 bytes, which stops a corrupt length from forcing a huge
            // allocation.
            if (length <= 0 || length > (ChunkSize * 64))
                throw new LicenseException("backup.corrupt", "El respaldo está dañado.");
            if (await ReadFull(input, tag, ct) != 16)
                throw new LicenseException("backup.corrupt", "El respaldo está dañado.");
            var cipher = new byte[length];
            if (await ReadFull(input, cipher, ct) != length)
                throw new LicenseException("backup.corrupt", "El respaldo está incompleto.");
            var clear = new byte[length];
            try
            {
                // Decrypt throws CryptographicException if the tag does not match the key, nonce
                // and ciphertext.
                aes.Decrypt(nonce, cipher, tag, clear);
            }
            catch (CryptographicException)
            {
                throw new LicenseException("backup.key",
                    "La clave no corresponde a este respaldo o el archivo fue alterado.");
            }
            // Each chunk is written once it authenticates. If a later chunk fails, the earlier
            // chunks are already in the output.
            await output.WriteAsync(clear, ct);
        }
    }

    /// <summary>True if the file contains the encryption envelope (without requiring the key).</summary>
    public static async Task<bool> IsEncryptedAsync(Stream input, CancellationToken ct = default)
    {
        var magic = new byte[Magic.Length];
        return await ReadFull(input, magic, ct) == magic.Length &&
               magic.AsSpan().SequenceEqual(Magic);
    }

    /// <summary>
    /// True if the file is an encrypted backup and <paramref name="key"/> opens it
    /// (the first chunk authenticates). It does not decrypt everything: it is the
    /// preliminary check before leaving the database in read-only mode.
    /// </summary>
    public static async Task<bool> OpensWithAsync(Stream input, byte[] key,
        CancellationToken ct = default)
    {
        // This advances the stream past the header, so callers must rewind before decrypting.
        if (!await IsEncryptedAsync(input, ct)) return false;
        await ReadInt(input, ct); // chunk size

        var nonce = new byte[12];
        var tag = new byte[16];
        // A header with no chunks is reported as opening with any key.
        if (await ReadFull(input, nonce, ct) != 12) return true; // empty backup
        var length = await ReadInt(input, ct);
        if (length <= 0 || length > (ChunkSize * 64)) return false;
        if (await ReadFull(input, tag, ct) != 16) return false;
        var cipher = new byte[length];
        if (await ReadFull(input, cipher, ct) != length) return false;

        using var aes = new AesGcm(key, 16);
        var clear = new byte[length];
        try
        {
            aes.Decrypt(nonce, cipher, tag, clear);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public static string WrapKeyForEscrow(byte[] key)
    {
        using var rsa = TrustedKeys.EscrowKey();
        // With OAEP-SHA256, the 32-byte key is encrypted under the embedded escrow public key.
        return Convert.ToBase64String(rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256));
    }

    public static byte[] UnwrapEscrowedKey(string wrapped, RSA escrowPrivateKey)
        => escrowPrivateKey.Decrypt(Convert.FromBase64String(wrapped),
            RSAEncryptionPadding.OaepSHA256);

    private static async Task<int> ReadFull(Stream s, byte[] buffer, CancellationToken ct)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            // ReadAsync may return fewer bytes than asked, so the loop reads until the buffer is
            // full or the stream ends.
            var n = await s.ReadAsync(buffer.AsMemory(total), ct);
            if (n == 0) break;
            total += n;
        }
        return total;
    }

    private static async Task WriteInt(Stream s, int value, CancellationToken ct)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(b, value);
        await s.WriteAsync(b, ct);
    }

    private static async Task<int> ReadInt(Stream s, CancellationToken ct)
    {
        var b = new byte[4];
        if (await ReadFull(s, b, ct) != 4)
            throw new LicenseException("backup.corrupt", "El respaldo está incompleto.");
        return BinaryPrimitives.ReadInt32LittleEndian(b);
    }
}
