using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Sucursal del negocio. En Lanverex la autoridad es por sucursal, no por punto de venta:
/// cada caja pertenece a una sucursal.
/// </summary>
public class Branch : Common.Entity, IDeletable
{
    /// <summary>Siguiente número de la numeración propia de ventas y devoluciones.</summary>
    public long SaleNextNumber { get; private set; } = 1;
    public long ReturnNextNumber { get; private set; } = 1;


    private Branch()
    {
        Code = Name = string.Empty;
    }

    public Branch(string code, string name, bool isDefault)
    {
        // Set before Update so the non-nullable strings have a value. IsDefault is assigned
        // afterwards, and the branch is created active.
        Code = Name = string.Empty;
        Update(code, name, null, null, null, isActive: true);
        IsDefault = isDefault;
    }

    public string Code { get; private set; }
    public string Name { get; private set; }
    public string? Address { get; private set; }
    public string? Phone { get; private set; }

    /// <summary>Sucursal de venta por defecto: una caja sin sucursal usa esta.</summary>
    public bool IsDefault { get; private set; }

    public bool IsActive { get; private set; }

    /// <summary>Prefijos propios para los documentos de esta sucursal.
    /// Null = sin numeración propia: rige la del negocio.</summary>
    public string? SalePrefix { get; private set; }
    public string? ReturnPrefix { get; private set; }

    /// <summary>
    /// Decided by the sale prefix alone; SetNumbering never leaves SalePrefix set without
    /// ReturnPrefix.
    /// </summary>
    public bool HasOwnNumbering => SalePrefix != null;

    /// <summary>Activa o quita la numeración propia. Valida el contrato:
    /// si hay prefijo de venta, también lo hay de devolución, distintos,
    /// y los siguientes números son 1 o mayores.</summary>
    public void SetNumbering(string? salePrefix, long saleNext, string? returnPrefix, long returnNext)
    {
        var sale = DocumentSeries.ValidPrefix(salePrefix);
        // An empty validated sale prefix turns own numbering off: both prefixes are cleared, and
        // the next numbers are kept as they were.
        if (sale.Length == 0)
        {
            SalePrefix = ReturnPrefix = null;
            return;
        }

        var ret = DocumentSeries.ValidPrefix(returnPrefix);
        if (ret.Length == 0)
            throw new DomainException("branch.return_prefix",
                "Con numeración propia, las devoluciones también necesitan su prefijo.");
        if (ret == sale)
            throw new DomainException("branch.prefix_same",
                "El prefijo de las devoluciones debe ser distinto al de las ventas.");
        // The next numbers are only checked when own numbering is turned on.
        if (saleNext < 1 || returnNext < 1)
            throw new DomainException("branch.next_number", "El siguiente número debe ser 1 o mayor.");

        // Every check runs before any assignment, so a rejected call leaves the numbering
        // unchanged.
        SalePrefix = sale;
        ReturnPrefix = ret;
        SaleNextNumber = saleNext;
        ReturnNextNumber = returnNext;
    }


    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        // Soft delete: the record stays, marked inactive with who and when.
        IsActive = false;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    /// <summary>
    /// Lista de precios con la que vende esta sucursal. Null = lista General,
    /// que es el precio normal de catálogo.
    /// </summary>
    public Guid? PriceListId { get; private set; }

    public void ClearPriceList()
    {
        PriceListId = null;
    }

    public void Update(string code, string name, string? address, string? phone, Guid? priceListId, bool isActive)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new DomainException("branch.code_required", "La sucursal necesita un código.");
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("branch.name_required", "La sucursal necesita un nombre.");
        if (IsDefault && !isActive)
            throw new DomainException("branch.default_inactive", "La sucursal principal no se puede desactivar.");

        // Every field is validated before any assignment, so a failure leaves the branch
        // unchanged.
        var validCode = Fields.Code(code, "el código de la sucursal", 20);
        var validName = Fields.Required(name, "el nombre de la sucursal", 120, "branch.name_required");
        var validAddress = Fields.Optional(address, "la dirección", 200);
        var validPhone = Phones.Require(phone, "El teléfono");
        Code = validCode;
        // Names are stored upper-cased.
        Name = Names.Upper(validName);
        Address = validAddress;
        Phone = validPhone;
        // A null price list sets the branch back to the General list.
        PriceListId = priceListId;
        IsActive = isActive;
    }
}

/// <summary>
/// Codificación de las sucursales que ve una persona.
/// Null = sin restricción: las cuentas existentes siguen viendo todo hasta que se les
/// asigne sucursales.
/// </summary>
public static class BranchScope
{
    /// <summary>
    /// Null or empty text gives an empty list. An entry that isn't a Guid makes Guid.Parse throw
    /// FormatException.
    /// </summary>
    public static IReadOnlyList<Guid> Parse(string? ids) => (ids ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Select(Guid.Parse)
        .ToList();

    public static string? Format(IEnumerable<Guid>? ids)
    {
        // Empty Guids and duplicates are dropped. An empty result is stored as null, which
        // Includes reads as no restriction, not as no branches.
        var list = ids?.Where(id => id != Guid.Empty).Distinct().ToList();
        return list is { Count: > 0 } ? string.Join(',', list) : null;
    }

    /// <summary>Null en el alcance o en la sucursal significa sin restricción.</summary>
    public static bool Includes(string? ids, Guid? branchId)
        => ids is null || branchId is null || Parse(ids).Contains(branchId.Value);
}
