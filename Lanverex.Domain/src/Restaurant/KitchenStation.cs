/*
 * Describes a preparation station and its ticket printers; the public constructor goes through
 * Update with no printers, 80 mm paper and active status, so both ways of setting it up apply the
 * same normalisation.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Restaurant;

/// <summary>
/// Estación de preparación (cocina, bar, pizzería).
/// </summary>
public class KitchenStation : Entity, IDeletable
{
    private KitchenStation()
    {
        Name = string.Empty;
    }

    public KitchenStation(string name, int sortOrder)
    {
        Name = string.Empty;
        Update(name, null, null, 80, isActive: true, sortOrder);
    }

    public string Name { get; private set; }
    public string? Printer { get; private set; }
    public string? BackupPrinter { get; private set; }
    public int PaperWidthMm { get; private set; }
    public bool IsActive { get; private set; }
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        IsActive = false;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }
    public int SortOrder { get; private set; }

    public void Update(string name, string? printer, string? backupPrinter, int paperWidthMm, bool isActive, int sortOrder)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new DomainException("station.name", "Indique el nombre de la estación.");
        Name = name.Trim().ToUpperInvariant();
        // Blank or whitespace printer names become null rather than empty strings, so null means
        // no printer is set.
        Printer = string.IsNullOrWhiteSpace(printer) ? null : printer.Trim();
        BackupPrinter = string.IsNullOrWhiteSpace(backupPrinter) ? null : backupPrinter.Trim();
        // Only 58 and 80 mm are kept; any other width, such as 76 or 0, is silently stored as 80
        // instead of raising an error.
        PaperWidthMm = paperWidthMm is 58 or 80 ? paperWidthMm : 80;
        IsActive = isActive;
        SortOrder = sortOrder;
    }
}
