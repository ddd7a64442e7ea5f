namespace Lanverex.Contracts;

/// <summary>
/// Restauración de copias locales.
/// </summary>
public interface IBackupRestoreClient
{
    /// <summary>Copias locales existentes, de la más reciente a la más antigua.</summary>
    Task<IReadOnlyList<LocalBackupFileDto>> GetLocalBackupFilesAsync(CancellationToken ct = default);

    /// <summary>Restaura una copia local. Sólo Admin.</summary>
    Task<RestoreResultDto> RestoreLocalBackupAsync(RestoreLocalBackupRequest request, CancellationToken ct = default);
}
