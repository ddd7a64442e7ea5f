/*
 * Plain data records describing a backup's outcome, the drives available for backups, the
 * configured backup location, and a request to save that location.
 */
namespace Lanverex.Contracts;

public sealed record BackupResultDto(
    bool Success,
    string? FilePath,
    long SizeBytes,
    DateTime CompletedUtc,
    string? Error);

public sealed record BackupDriveDto(
    string Root,
    string Label,
    long FreeBytes,
    bool Removable);

/// <summary>
/// Managed defaults to false when callers omit it.
/// </summary>
public sealed record BackupLocationDto(
    string? Directory,
    string? SecondaryDirectory,
    bool Configured,
    string? DefaultDirectory,
    IReadOnlyList<BackupDriveDto> Drives,
    bool Managed = false);

public sealed record SaveBackupLocationRequest(
    string? Directory,
    string? SecondaryDirectory);
