using Lanverex.Contracts;

namespace Lanverex.Application.Abstractions;

/// <summary>Backups of the whole database, plus restore.</summary>
public interface IBackupService
{
	/// <summary>Takes a backup now.</summary>
	Task<BackupResultDto> RunAsync(string reason, CancellationToken ct = default);

	/// <summary>
	/// Restores a backup. DESTRUCTIVE.
	/// </summary>
	Task RestoreAsync(string backupFile, CancellationToken ct = default);

	/// <summary>
	/// Checks a backup and reports what it contains, so it can be verified before anything is restored.
	/// </summary>
	Task<RestoreTestResult> VerifyAsync(string backupFile, CancellationToken ct = default);
}
