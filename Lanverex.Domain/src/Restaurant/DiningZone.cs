/*
 * Holds a dining-room zone that groups tables and has a display order, with a soft delete where
 * MarkDeleted switches it off and stamps who deleted it and when, leaving the record in place.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Restaurant;

/// <summary>
/// Zona del salón (Interior, Terraza, Barra). Las mesas se agrupan por zona.
/// </summary>
public class DiningZone : Entity, IDeletable
{
    private DiningZone()
    {
        Name = string.Empty;
    }

    public DiningZone(string name, int sortOrder)
    {
        Name = string.Empty;
        Update(name, sortOrder, isActive: true);
    }

    public string Name { get; private set; }
    public int SortOrder { get; private set; }

    public bool IsActive { get; private set; }
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        IsActive = false;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    /// <summary>
    /// Rejects a blank name before touching any field, so a failed update leaves the zone
    /// unchanged; the name is stored trimmed and upper-cased, so " terraza " becomes "TERRAZA".
    /// </summary>
    public void Update(string name, int sortOrder, bool isActive)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new DomainException("zone.name", "Indique el nombre de la zona.");
        Name = name.Trim().ToUpperInvariant();
        SortOrder = sortOrder;
        IsActive = isActive;
    }
}
