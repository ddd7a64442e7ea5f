using Lanverex.Contracts;

namespace Lanverex.Application.Abstractions;

/// <summary>
/// Folder browsing and the configured backup location.
/// </summary>
public interface IBackupLocation
{
    /// <summary>Where backups are stored.</summary>
    string PrimaryDirectory { get; }

    /// <summary>Where a second copy is written, or empty when there is none.</summary>
    string SecondaryDirectory { get; }

    /// <summary>
    /// The configured location as sent to the client.
    /// </summary>
    BackupLocationDto Get();
    /// <summary>
    /// Stores a new location and returns it.
    /// </summary>
    BackupLocationDto Save(SaveBackupLocationRequest request);

    /// <summary>Lists the folders beneath a path.</summary>
    FolderListingDto Browse(string path);

    /// <summary>
    /// Makes a folder named name under parent and returns a listing.
    /// </summary>
    FolderListingDto CreateFolder(string parent, string name);
}
