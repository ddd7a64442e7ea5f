/*
 * Defines a unit of measure entity whose constructor and Update share one validation path: code
 * and name must be non-blank, the code is stored trimmed and upper-cased, the name through
 * Names.Upper.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Catalog;

/// <summary>Unidad de medida de los productos; un producto la nombra por su abreviatura.</summary>
public class UnitOfMeasure : Entity
{
    private UnitOfMeasure() => Code = Name = string.Empty;

    public UnitOfMeasure(string code, string name, bool allowsFraction, int sortOrder)
    {
        // Assigns the non-nullable strings before Update runs.
        Code = Name = string.Empty;
        // A new unit always starts active.
        Update(code, name, allowsFraction, sortOrder, true);
    }

    public string Code { get; private set; }
    public string Name { get; private set; }

    /// <summary>Admite cantidades con decimales (kilos, litros...).</summary>
    public bool AllowsFraction { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; }

    public void Update(string code, string name, bool allowsFraction, int sortOrder, bool isActive)
    {
        // Both checks run before any assignment, so a rejected update leaves the unit unchanged.
        if (string.IsNullOrWhiteSpace(code))
            throw new DomainException("unit.code_required", "La unidad necesita una abreviatura.");
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("unit.name_required", "La unidad necesita un nombre.");

        Code = code.Trim().ToUpperInvariant();
        Name = Names.Upper(name);
        AllowsFraction = allowsFraction;
        SortOrder = sortOrder;
        IsActive = isActive;
    }
}
