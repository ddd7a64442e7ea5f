namespace Lanverex.Infrastructure.Backup;

/// <summary>
/// Cifra y descifra los respaldos en reposo.
/// </summary>
public interface IBackupCipher
{
    /// <summary>
    /// Encryption works on streams; checking and decrypting take a file path.
    /// </summary>
    Task EncryptAsync(Stream plain, Stream output, CancellationToken ct = default);

    Task<bool> IsEncryptedAsync(string file, CancellationToken ct = default);

    Task DecryptAsync(string file, Stream plain, CancellationToken ct = default);
}
