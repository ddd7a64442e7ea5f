using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Bodega/almacén. El stock vive en bodegas reales y cada
/// movimiento lleva bodega origen y destino.
/// </summary>
public class Warehouse : Common.Entity, IDeletable
{
    private Warehouse()
    {
        Name = string.Empty;
    }

    public Warehouse(string name, Guid branchId, bool isDefault)
    {
        Name = string.Empty;
        // Goes through Update so the constructor applies the same checks; new warehouses start
        // active.
        Update(name, branchId, isDefault, isActive: true);
    }

    public string Name { get; private set; }

    /// <summary>Sucursal a la que pertenece la bodega (autoridad por sucursal).</summary>
    public Guid BranchId { get; private set; }

    /// <summary>Bodega de venta por defecto: las cajas sin bodega propia venden de aquí.</summary>
    public bool IsDefault { get; private set; }

    public bool IsActive { get; private set; }
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    /// <summary>
    /// Soft delete: the record stays, marked inactive with who and when.
    /// </summary>
    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        IsActive = false;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    public void Update(string name, Guid branchId, bool isDefault, bool isActive)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("warehouse.name_required", "La bodega necesita un nombre.");
        if (branchId == Guid.Empty)
            throw new DomainException("warehouse.branch_required", "Seleccione la sucursal de la bodega.");
        // A default warehouse must stay active.
        if (isDefault && !isActive)
            throw new DomainException("warehouse.default_inactive", "La bodega de venta no se puede desactivar.");

        // Names are stored upper-cased.
        Name = Names.Upper(name);
        BranchId = branchId;
        IsDefault = isDefault;
        IsActive = isActive;
    }

    /// <summary>
    /// Only the flag changes; name, branch and active state stay as they are.
    /// </summary>
    public void UnsetDefault()
    {
        IsDefault = false;
    }
}
