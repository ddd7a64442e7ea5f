using System.Text.Json;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Microsoft.Extensions.Options;

namespace Lanverex.Infrastructure.Backup;

/// <summary>
/// Dónde van los respaldos: lo elegido en pantalla (guardado en <c>backup-location.json</c> de la
/// carpeta de datos) o, si no se eligió, Lanverex:Backup:Directory / SecondaryDirectory; por
/// omisión la carpeta <c>backups</c> de los datos.
/// </summary>
public sealed class FileBackupLocation(IOptions<LanverexOptions> options) : IBackupLocation
{
    private readonly Lock gate = new();

    private string DataDirectory => options.Value.ResolveDataDirectory();
    private string SettingsFile => Path.Combine(DataDirectory, "backup-location.json");
    private string DefaultDirectory => Path.Combine(DataDirectory, "backups");

    private SaveBackupLocationRequest? Saved
    {
        get
        {
            lock (gate)
            {
                return File.Exists(SettingsFile)
                    ? JsonSerializer.Deserialize<SaveBackupLocationRequest>(File.ReadAllText(SettingsFile))
                    : null;
            }
        }
    }

    public string PrimaryDirectory =>
        Saved?.Directory is { Length: > 0 } saved ? saved
        : !string.IsNullOrWhiteSpace(options.Value.Backup.Directory) ? Path.GetFullPath(options.Value.Backup.Directory)
        : DefaultDirectory;

    public string SecondaryDirectory =>
        Saved is { } saved ? saved.SecondaryDirectory ?? string.Empty : options.Value.Backup.SecondaryDirectory ?? string.Empty;

    public BackupLocationDto Get()
    {
        var configured = Saved?.Directory is { Length: > 0 } || !string.IsNullOrWhiteSpace(options.Value.Backup.Directory);
        return new BackupLocationDto(
            PrimaryDirectory,
            SecondaryDirectory is { Length: > 0 } secondary ? secondary : null,
            configured,
            DefaultDirectory,
            Drives());
    }

    public BackupLocationDto Save(SaveBackupLocationRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Directory) || !Path.IsPathRooted(request.Directory))
            throw new AppException(AppErrorKind.Validation, "backup.location", "Indique la ruta completa de la carpeta de respaldos.");
        var primary = Path.GetFullPath(request.Directory.Trim());
        var secondary = string.IsNullOrWhiteSpace(request.SecondaryDirectory) ? null : Path.GetFullPath(request.SecondaryDirectory.Trim());
        if (secondary is not null && string.Equals(secondary, primary, StringComparison.OrdinalIgnoreCase))
            throw new AppException(AppErrorKind.Validation, "backup.location", "La copia debe ir a una carpeta distinta de la principal.");
        try
        {
            Directory.CreateDirectory(primary);
            if (secondary is not null) Directory.CreateDirectory(secondary);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new AppException(AppErrorKind.Validation, "backup.location", "No se pudo usar la carpeta: " + ex.Message);
        }
        lock (gate)
        {
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(new SaveBackupLocationRequest(primary, secondary)));
        }
        return Get();
    }

    public FolderListingDto Browse(string path)
    {
        // Sin ruta: las unidades del equipo.
        if (string.IsNullOrWhiteSpace(path))
            return new FolderListingDto("", null, Drives().Select(d => new FolderEntryDto(d.Label, d.Root, d.Removable, d.FreeBytes)).ToList());
        var folder = new DirectoryInfo(Path.GetFullPath(path));
        if (!folder.Exists) throw new AppException(AppErrorKind.Validation, "backup.location", "La carpeta no existe: " + folder.FullName);
        var folders = new List<FolderEntryDto>();
        try
        {
            foreach (var d in folder.EnumerateDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
            {
                if ((d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                folders.Add(new FolderEntryDto(d.Name, d.FullName));
            }
        }
        catch (UnauthorizedAccessException)
        {
            throw new AppException(AppErrorKind.Validation, "backup.location", "Sin permiso para ver la carpeta " + folder.FullName);
        }
        return new FolderListingDto(folder.FullName, folder.Parent?.FullName ?? "", folders);
    }

    public FolderListingDto CreateFolder(string parent, string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name is "." or "..")
            throw new AppException(AppErrorKind.Validation, "backup.location", "Nombre de carpeta inválido.");
        var created = Path.Combine(Path.GetFullPath(parent), name.Trim());
        try
        {
            Directory.CreateDirectory(created);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new AppException(AppErrorKind.Validation, "backup.location", "No se pudo crear la carpeta: " + ex.Message);
        }
        return Browse(created);
    }

    private static List<BackupDriveDto> Drives()
    {
        var drives = new List<BackupDriveDto>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady || d.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                drives.Add(new BackupDriveDto(d.RootDirectory.FullName,
                    string.IsNullOrWhiteSpace(d.VolumeLabel) ? d.Name : $"{d.VolumeLabel} ({d.Name})",
                    d.AvailableFreeSpace, d.DriveType == DriveType.Removable));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Una unidad que no responde no se ofrece.
            }
        }
        return drives;
    }
}
