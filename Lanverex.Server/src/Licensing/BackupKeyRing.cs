using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using Lanverex.Application;
using Lanverex.Infrastructure;
using Lanverex.Infrastructure.Backup;
using Lanverex.Infrastructure.Security;
using Lanverex.Licensing;

namespace Lanverex.Server.Licensing;

/// <summary>
/// Llave de cifrado de los respaldos. Se guarda protegida en este equipo, junto con las
/// claves que tuvo antes.
/// </summary>
public sealed class BackupKeyRing : IBackupCipher
{
    private IOptions<LanverexOptions> options;
    private readonly Lock gate = new();

    public BackupKeyRing(IOptions<LanverexOptions> options)
    {
        this.options = options;
    }

    private string Folder =>
        Path.Combine(options.Value.ResolveDataDirectory(), "license");

    private string KeyFile => Path.Combine(Folder, "backup.key");
    /// <summary>Claves anteriores, por si se restaura una base que respaldó con una de antes
    /// de reemplazar la clave.</summary>
    private string ArchiveFolder => Path.Combine(Folder, "backup-keys");

    /// <summary>
    /// The first call creates and stores a protected key, and later calls return that same key. The
    /// lock keeps two first callers from generating different keys.
    /// </summary>
    public byte[] Current()
    {
        using var scope = gate.EnterScope();
        Directory.CreateDirectory(Folder);
        if (File.Exists(KeyFile))
            return ServerSecrets.UnprotectLocal(File.ReadAllBytes(KeyFile));
        var key = BackupCrypto.NewKey();
        File.WriteAllBytes(KeyFile, ServerSecrets.ProtectLocal(key));
        return key;
    }

    /// <summary>Cambia la clave sin perder la vieja: la anterior queda archivada.</summary>
    public void Replace(byte[] key)
    {
        using var scope = gate.EnterScope();
        Directory.CreateDirectory(Folder);
        if (File.Exists(KeyFile))
        {
            var previous = ServerSecrets.UnprotectLocal(File.ReadAllBytes(KeyFile));
            // Replacing a key with itself changes nothing: nothing is archived and the shown mark
            // is kept.
            if (previous.AsSpan().SequenceEqual(key)) return;
            Directory.CreateDirectory(ArchiveFolder);
            // The still-protected file is copied as-is. The UTC timestamp prefix makes names sort
            // by age, and the GUID keeps two archives from the same second apart.
            File.Copy(KeyFile, Path.Combine(ArchiveFolder,
                $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.key"));
        }
        File.WriteAllBytes(KeyFile, ServerSecrets.ProtectLocal(key));
        // La nueva clave todavía no se mostró: queda de nuevo sin confirmar.
        if (File.Exists(ShownFile)) File.Delete(ShownFile);
    }

    /// <summary>Archiva una clave como conocida sin tocar la actual; si este equipo ya la
    /// conoce, no hace nada.</summary>
    public void Remember(byte[] key)
    {
        // The check covers both the current key and the archived ones, so a key already known is
        // never archived twice.
        if (AllKeys().Any(k => k.AsSpan().SequenceEqual(key))) return;
        lock (gate)
        {
            Directory.CreateDirectory(ArchiveFolder);
            File.WriteAllBytes(Path.Combine(ArchiveFolder,
                $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.key"),
                ServerSecrets.ProtectLocal(key));
        }
    }

    /// <summary>Marca de que la clave actual ya se mostró; reemplazar la clave la borra.</summary>
    private string ShownFile => Path.Combine(Folder, "backup.key.vista");

    public bool KeyShown => File.Exists(ShownFile);

    public void MarkShown()
    {
        using var scope = gate.EnterScope();
        Directory.CreateDirectory(Folder);
        File.WriteAllText(ShownFile, DateTime.UtcNow.ToString("O"));
    }

    /// <summary>
    /// ¿Este archivo se puede abrir con alguna de las claves que conoce este equipo? La actual
    /// más todas las archivadas. Un archivo sin cifrar se abre siempre.
    /// </summary>
    public async Task<bool> OpensAsync(string file, CancellationToken ct = default)
    {
        // An unencrypted file needs no key, so it always counts as openable.
        if (!await IsEncryptedAsync(file, ct)) return true;
        foreach (var key in AllKeys())
        {
            if (await OpensWithAsync(file, key, ct)) return true;
        }
        return false;
    }

    /// <summary>¿<c>key</c> abre el archivo?</summary>
    public static async Task<bool> OpensWithAsync(string file, byte[] key, CancellationToken ct = default)
    {
        await using var input = File.OpenRead(file);
        return await BackupCrypto.OpensWithAsync(input, key, ct);
    }

    /// <summary>Todas las claves que conoce este equipo, la actual primero y después las
    /// archivadas, de la más nueva a la más vieja.</summary>
    private IEnumerable<byte[]> AllKeys()
    {
        // Current() creates a key if none exists yet, so this sequence is never empty.
        yield return Current();
        if (!Directory.Exists(ArchiveFolder)) yield break;
        // Ordering by name follows the timestamp prefix, giving newest first.
        foreach (var file in new DirectoryInfo(ArchiveFolder).GetFiles("*.key")
                     .OrderByDescending(f => f.Name))
            yield return ServerSecrets.UnprotectLocal(File.ReadAllBytes(file.FullName));
    }

    public Task EncryptAsync(Stream plain, Stream output, CancellationToken ct = default) =>
        BackupCrypto.EncryptAsync(plain, output, Current(), ct);

    public async Task<bool> IsEncryptedAsync(string file, CancellationToken ct = default)
    {
        await using var input = File.OpenRead(file);
        return await BackupCrypto.IsEncryptedAsync(input, ct);
    }

    public async Task DecryptAsync(string file, Stream plain, CancellationToken ct = default)
    {
        // Se prueban las claves conocidas, la actual antes que las viejas.
        foreach (var key in AllKeys())
        {
            // This stream only tests the key. The file is reopened below so that decryption reads
            // from the start.
            await using (var input = File.OpenRead(file))
            {
                if (!await BackupCrypto.OpensWithAsync(input, key, ct)) continue;
            }
            await using var second = File.OpenRead(file);
            try
            {
                await BackupCrypto.DecryptAsync(second, plain, key, ct);
            }
            catch (LicenseException e)
            {
                // El volcado adentro no es lo que se cifró: respaldo dañado, no clave mala.
                throw new AppException(AppErrorKind.Validation, "backup.corrupt",
                    $"{Path.GetFileName(file)}: {e.Message}");
            }
            // Stops at the first key that opens the file. A corrupt backup is reported rather than
            // retried with older keys.
            return;
        }
        // Reached only when none of the known keys opens the file.
        throw new AppException(AppErrorKind.Validation, "backup.wrong_key",
            $"Ninguna clave de esta instalación abre el respaldo {Path.GetFileName(file)}. Si viene de otro equipo, use su clave de recuperación.");
    }
}
