using Lanverex.Domain.Common;

namespace Lanverex.Domain.Sales;

/// <summary>
/// Imagen o video que el monitor de cliente muestra. Aquí solo queda el nombre
/// del archivo, su duración en pantalla y su orden.
/// </summary>
public class DisplayAd : Entity
{
    public const int MinSeconds = 3;
    public const int MaxSeconds = 120;

    /// <summary>
    /// Kept for EF Core. It bypasses Update's validation.
    /// </summary>
    private DisplayAd() => Title = FileName = string.Empty;

    public DisplayAd(string title, string fileName, bool isVideo, long sizeBytes,
        int sortOrder, int durationSeconds, bool isActive, Guid? branchId, DateTime createdUtc)
    {
        // A placeholder only: Update below validates the title and overwrites it.
        Title = string.Empty;
        FileName = fileName;
        IsVideo = isVideo;
        SizeBytes = sizeBytes;
        SortOrder = sortOrder;
        CreatedUtc = createdUtc;
        Update(title, durationSeconds, isActive, branchId);
    }

    public string Title { get; private set; }
    public string FileName { get; private set; }
    public bool IsVideo { get; private set; }
    /// <summary>Peso del archivo.</summary>
    public long SizeBytes { get; private set; }
    /// <summary>Segundos que dura en pantalla.</summary>
    public int DurationSeconds { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; }
    /// <summary>Null = se muestra en todas las sucursales.</summary>
    public Guid? BranchId { get; private set; }
    public DateTime CreatedUtc { get; private set; }

    public void Update(string title, int durationSeconds, bool isActive, Guid? branchId)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new DomainException("displayad.title_required", "Póngale un nombre a la publicidad.");
        // The limits are inclusive: 3 and 120 seconds are accepted, 2 and 121 are not.
        if (durationSeconds is < MinSeconds or > MaxSeconds)
            throw new DomainException("displayad.duration",
                $"La duración debe estar entre {MinSeconds} y {MaxSeconds} segundos.");
        Title = title.Trim();
        DurationSeconds = durationSeconds;
        IsActive = isActive;
        // Guid.Empty is normalized to null, meaning every branch, so "no branch" has only one
        // stored form.
        BranchId = branchId == Guid.Empty ? null : branchId;
    }

    /// <summary>
    /// The new position is not validated, and other ads are not renumbered.
    /// </summary>
    public void MoveTo(int sortOrder) => SortOrder = sortOrder;
}
