namespace Lanverex.Contracts;

/// <summary>
/// Remote copies of this machine: status, list, upload, restore and the recovery key.
/// </summary>
public interface ICloudBackupClient
{
    /// <summary>Estado de la copia remota.</summary>
    Task<CloudBackupStatusDto> GetCloudBackupStatusAsync(CancellationToken ct = default);
    /// <summary>
    /// The id of an entry in this list is what RestoreCloudBackupAsync takes.
    /// </summary>
    Task<IReadOnlyList<CloudBackupDto>> GetCloudBackupsAsync(CancellationToken ct = default);

    /// <summary>Sube la copia ahora mismo.</summary>
    Task<CloudBackupStatusDto> UploadCloudBackupAsync(CancellationToken ct = default);

    /// <summary>
    /// Restaura una copia remota en ESTA máquina. El recovery key es la
    /// contraseña con la que se cifró.
    /// </summary>
    Task<RestoreResultDto> RestoreCloudBackupAsync(Guid id, string recoveryKey,
        string? restoreCode = null,
        CancellationToken ct = default);

    /// <summary>
    /// Recovery key de esta máquina: es la llave de sus copias remotas.
    /// </summary>
    Task<RecoveryKeyDto> GetRecoveryKeyAsync(CancellationToken ct = default);
}
