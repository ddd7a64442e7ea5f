namespace Lanverex.Contracts;

/// <summary>
/// Cloud-copy state. <paramref name="KeyEscrowed"/> reflects only whether a key has been deposited;
/// it does not say the held key actually opens the copies.
/// </summary>
public sealed record CloudBackupStatusDto(
    bool Available,
    string? UnavailableReason,
    DateTime? LastUploadUtc,
    string? LastStatus,
    bool KeyEscrowed);

/// <summary>
/// One encrypted copy as described by the server.
/// </summary>
public sealed record CloudBackupDto(
    Guid Id,
    string FileName,
    long SizeBytes,
    DateTime CreatedUtc,
    string MachineName,
    bool FromThisInstallation);
