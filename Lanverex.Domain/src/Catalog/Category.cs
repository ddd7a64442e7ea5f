/*
 * Keeps a catalog group's name, sort order and active flag, with soft deletion. The public
 * constructor and later edits both go through Update, which rejects blank names. MarkDeleted
 * deactivates and stamps the time and user; Restore clears those stamps.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Catalog;

/// <summary>Grupo de productos para ordenar el catálogo.</summary>
public class Category : Entity, IDeletable
{
    private Category() => Name = string.Empty;

    public Category(string name, int sortOrder = 0)
    {
        Name = string.Empty;
        // New categories always start active.
        Update(name, sortOrder, true);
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

    public void Restore()
    {
        DeletedUtc = null;
        DeletedById = null;
        // Restore reactivates even a category that was inactive before deletion.
        IsActive = true;
    }

    public void Update(string name, int sortOrder, bool isActive)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("category.name_required", "La categoría necesita un nombre.");

        Name = Names.Upper(name);
        SortOrder = sortOrder;
        IsActive = isActive;
    }
}
