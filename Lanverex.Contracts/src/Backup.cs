/*
 * Declares immutable records, with value-based equality, for backup restore requests and results,
 * recovery keys, local backup file details and document lines.
 */
namespace Lanverex.Contracts;

/// <summary>
/// RestoreCode may be left out, in which case it is null.
/// </summary>
public sealed record RestoreCloudBackupRequest(string RecoveryKey, string? RestoreCode = null);
public sealed record RestoreResultDto(bool RestartRequired, string Message);

public sealed record RecoveryKeyDto(string Key);

public sealed record LocalBackupFileDto(
    string Path,
    string FileName,
    string Folder,
    long SizeBytes,
    DateTime CreatedUtc,
    bool OpensHere,
    bool Removable,
    bool WithKeys);

public sealed record RestoreLocalBackupRequest(string Path, string RecoveryKey);

public sealed record DocumentLineDto(int LineNo, Guid ProductId, string? Code, string Name, string? Unit, decimal Quantity, decimal UnitPrice, decimal Discount, decimal Total);
