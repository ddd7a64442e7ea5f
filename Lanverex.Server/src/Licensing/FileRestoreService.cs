using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Infrastructure;
using Lanverex.Infrastructure.Backup;
using Lanverex.Infrastructure.Security;

namespace Lanverex.Server.Licensing;

/// <summary>
/// Restauración autónoma para POS donde el panel no es posible
/// (sin internet, o el respaldo lo generó este mismo equipo).
///
/// Lista los respaldos que hay guardados en el equipo — los de la carpeta
/// local y los de unidades y carpetas conocidas — y, si el servidor no puede
/// abrir uno (es de otro equipo), acepta la clave de recuperación que se
/// anotó en ese otro equipo. No requiere ningún secreto del panel: el respaldo
/// se toma de la carpeta y las claves de la instalación que lo creó vienen
/// dentro del paquete, cifradas con esa misma clave.
/// </summary>
public sealed class FileRestoreService(
    BackupKeyRing keys,
    LicenseService licenses,
    IOptions<LanverexOptions> options,
    IBackupLocation location,
    IServiceScopeFactory scopes,
    ILogger<FileRestoreService> logger)
{
    /// <summary>Carpetas habituales para las que no se define una en los ajustes.</summary>
    private static readonly string[] KnownFolders = ["Respaldos", "Respaldos Lanverex", @"ProgramData\Lanverex\backups", @"Lanverex\respaldos", @"Program Files\Lanverex\respaldos"];

    private const int MaxListed = 60;

    public async Task<IReadOnlyList<LocalBackupFileDto>> ListAsync(CancellationToken ct)
    {
        // Keys are full paths compared without case. A file reached from two folders is listed
        // once, and its removable flag comes from the first scan that found it.
        var found = new Dictionary<string, (FileInfo File, bool Removable)>(StringComparer.OrdinalIgnoreCase);

        // Carpetas directas; después las raíces de todas las unidades (una USB
        // puede llamarse E:) y las habituales en cada una.
        Scan(location.PrimaryDirectory, false, found);
        Scan(location.SecondaryDirectory, false, found);
        foreach (var drive in Drives())
        {
            // Only files found while scanning a removable drive are marked removable. The primary
            // and secondary folders are always marked fixed.
            var removable = drive.DriveType == DriveType.Removable;
            Scan(drive.RootDirectory.FullName, removable, found);
            foreach (var folder in KnownFolders)
            {
                Scan(Path.Combine(drive.RootDirectory.FullName, folder), removable, found);
            }

            // Cada carpeta de la raíz de la unidad — solo un nivel, para no
            // convertir el escaneo en recorrer el disco entero.
            try
            {
                // Hidden, system and inaccessible subfolders are skipped. An error on the drive
                // root moves straight to the next drive.
                foreach (var directory in drive.RootDirectory.EnumerateDirectories("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System }))
                {
                    Scan(directory.FullName, removable, found);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
        }

        var list = new List<LocalBackupFileDto>();
        // Only the 60 most recently written files are checked and returned. Older ones never
        // appear.
        foreach (var (file, removable) in found.Values.OrderByDescending(static f => f.File.LastWriteTimeUtc).Take(MaxListed))
        {
            bool opens;
            // A file that can't be read at this point is left out, so the rest of the listing
            // still returns.
            try { opens = await keys.OpensAsync(file.FullName, ct); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

            list.Add(new LocalBackupFileDto(
                file.FullName, file.Name, file.DirectoryName ?? "", file.Length, file.LastWriteTimeUtc,
                opens, removable,
                file.Name.EndsWith(".dump.cifrado", StringComparison.OrdinalIgnoreCase)));
        }

        return list;
    }

    public async Task<RestoreResultDto> RestoreAsync(RestoreLocalBackupRequest request, CancellationToken ct)
    {
        // A null path becomes empty, which then fails the fully-qualified check below.
        var path = request.Path?.Trim() ?? "";

        // Solo archivos de respaldo .dump o .dump.cifrado, dentro de una unidad
        // del equipo: nada de rutas relativas ni UNC.
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)
            || !(path.EndsWith(".dump", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".dump.cifrado", StringComparison.OrdinalIgnoreCase)))
        {
            throw new AppException(AppErrorKind.Validation, "backup.file", "Elija un respaldo que esté en un disco de este equipo.");
        }
        if (!File.Exists(path))
        {
            throw new AppException(AppErrorKind.Validation, "backup.file", "No se encontró " + Path.GetFileName(path) + ". Revise que la USB siga conectada.");
        }

        // Mismo equipo: el respaldo trae las claves de esta instalación.
        // Otro equipo: se usa la clave de recuperación que se anotó allí.
        byte[]? foreignKey = null;
        // This installation's keys are tried first. A recovery key is only required when they
        // can't open the file.
        if (!await keys.OpensAsync(path, ct))
        {
            if (string.IsNullOrWhiteSpace(request.RecoveryKey))
            {
                throw new AppException(AppErrorKind.Validation, "backup.key_required", "Este respaldo es de otro equipo. Escriba la clave de recuperación que se anotó en ese equipo.");
            }

            foreignKey = CloudBackupService.ParseKey(request.RecoveryKey);
            // The recovery key is checked against the file before the key ring is touched, so a
            // wrong key changes nothing.
            if (!await BackupKeyRing.OpensWithAsync(path, foreignKey, ct))
            {
                throw new AppException(AppErrorKind.Validation, "backup.wrong_key", "La clave de recuperación no corresponde a este respaldo. Revísela letra por letra.");
            }

            keys.Remember(foreignKey);
        }

        // The extension alone decides which message the user gets after restoring.
        var withKeys = path.EndsWith(".dump.cifrado", StringComparison.OrdinalIgnoreCase);
        using (var scope = scopes.CreateScope())
        {
            // If the restore throws, the secrets hand-off and the key replacement below are
            // skipped.
            await scope.ServiceProvider.GetRequiredService<IBackupService>().RestoreAsync(path, ct);
        }

        // Los secretos de esta instalación no están en la base: quedan igual
        // que antes de la restauración, y se entregan a la licencia instalada.
        var ours = ServerSecrets.LoadOrCreate(options.Value.ResolveDataDirectory());
        licenses.KeepAfterRestore(ours);

        // Lo que venía del otro equipo pasa a ser de esta instalación para
        // bajar y para los respaldos que se sigan guardando.
        if (foreignKey is not null) { keys.Replace(foreignKey); }

        logger.LogWarning("Restaurado el respaldo {File}; el servidor se reinicia para cargar las claves restauradas.", path);

        return new RestoreResultDto(
            true,
            withKeys
                ? "Respaldo restaurado. El servidor se reiniciará en unos segundos; luego ingrese con los usuarios y PIN de siempre."
                : "Respaldo restaurado. Es de una versión anterior y no trae las claves de la instalación: si viene de otro equipo, los PIN no funcionarán y soporte debe asignarlos de nuevo. El servidor se reiniciará en unos segundos.");
    }

    /// <summary>Unidades listas para usar (disco duro o USB), sin lectoras vacías.</summary>
    private static IEnumerable<DriveInfo> Drives()
    {
        try
        {
            // Drives that are not ready, such as an empty card reader, are excluded. Only fixed
            // and removable drive types are scanned.
            return DriveInfo.GetDrives().Where(static d => d.IsReady && d.DriveType is DriveType.Removable or DriveType.Fixed).ToList();
        }
        catch (IOException) { return []; }
    }

    /// <summary>
    /// Añade al hallazgo los archivos de respaldo de una carpeta. Las
    /// anomalías por carpeta (sin permiso, en lectura exclusiva) se saltan en
    /// silencio: no deben tumbar el listado completo.
    /// </summary>
    private static void Scan(string folder, bool removable, Dictionary<string, (FileInfo File, bool Removable)> found)
    {
        // A blank folder setting is skipped rather than scanned.
        if (string.IsNullOrWhiteSpace(folder)) { return; }
        try
        {
            foreach (var file in PgDumpBackupService.Files(folder, null))
            {
                // TryAdd keeps the first entry for a path, so later scans of the same folder do
                // not overwrite it.
                found.TryAdd(file.FullName, (file, removable));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
    }
}
