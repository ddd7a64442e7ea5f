using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;

namespace Lanverex.Domain.Sales;

/// <summary>
/// Cupón de descuento, por porcentaje o por monto fijo (<see cref="CouponKind"/>), con compra
/// mínima, vigencia, límites de uso y sedes donde se acepta. Con <see cref="Stackable"/> se
/// acumula con las promociones; sin él sólo se usa sobre los productos que quedaron sin rebaja.
/// </summary>
public class Coupon : Entity, IDeletable
{
    private Coupon()
    {
        Code = Name = string.Empty;
    }

    public Coupon(string code, string name)
    {
        Code = Name = string.Empty;
        // Starts as an active, non-stackable 10 % coupon with no minimum, dates or limits. The
        // code and name go through the same checks as Update.
        Update(code, name, CouponKind.Percent, 10, 0, null, null, null, null, false, true);
    }

    public string Code { get; private set; } = null!;
    public string Name { get; private set; } = null!;
    public CouponKind Kind { get; private set; }
    public decimal Value { get; private set; }
    public decimal MinPurchase { get; private set; }
    public DateOnly? ValidFrom { get; private set; }
    public DateOnly? ValidTo { get; private set; }
    public int? MaxUses { get; private set; }
    public int? MaxUsesPerCustomer { get; private set; }
    public bool Stackable { get; private set; }
    public bool IsActive { get; private set; }

    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    /// <inheritdoc/>
    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        // Clearing IsActive makes CannotUse reject a deleted coupon.
        IsActive = false;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    /// <summary>Veces que ya se usó.</summary>
    public int Uses { get; private set; }

    public void Update(string code, string name, CouponKind kind, decimal value,
        decimal minPurchase, DateOnly? validFrom, DateOnly? validTo, int? maxUses,
        int? maxUsesPerCustomer, bool stackable, bool isActive)
    {
        // The code is trimmed and upper-cased before it is checked. " ab-1 " is stored as "AB-1",
        // which is 4 characters. A null code becomes empty and fails the length check.
        var c = (code ?? "").Trim().ToUpperInvariant();
        if (c.Length is < 3 or > 30 || c.Any(ch => !char.IsLetterOrDigit(ch) && ch != '-'))
            throw new DomainException("coupon.code", "El código lleva de 3 a 30 letras, números o guiones.");
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("coupon.name", "Indique el nombre del cupón.");
        // A percent value can be anything in (0, 100].
        if (kind == CouponKind.Percent && (value <= 0 || value > 100))
            throw new DomainException("coupon.percent", "El descuento debe estar entre 1 y 100 %.");
        if (kind == CouponKind.Amount && value <= 0)
            throw new DomainException("coupon.amount", "El valor del cupón debe ser mayor que cero.");
        if (minPurchase < 0)
            throw new DomainException("coupon.min", "La compra mínima no puede ser negativa.");
        // The order of the dates is checked only when both are given. A single bound is accepted.
        if (validFrom is { } from && validTo is { } to && to < from)
            throw new DomainException("coupon.dates", "La fecha final es anterior a la inicial.");
        // Null means no limit. The pattern `is < 1` is false for null.
        if (maxUses is < 1 || maxUsesPerCustomer is < 1)
            throw new DomainException("coupon.uses", "Los límites de uso deben ser de al menos 1.");

        Code = c;
        Name = name.Trim();
        Kind = kind;
        Value = value;
        MinPurchase = minPurchase;
        ValidFrom = validFrom;
        ValidTo = validTo;
        MaxUses = maxUses;
        MaxUsesPerCustomer = maxUsesPerCustomer;
        Stackable = stackable;
        IsActive = isActive;
    }

    /// <summary>
    /// ¿Se puede usar hoy? Mensaje si no, null si sí. Con límite por cliente la venta debe
    /// tener un cliente asignado, y se comparan sus usos anteriores con el límite.
    /// </summary>
    public string? CannotUse(DateOnly today, bool finalConsumer, int usesByCustomer)
    {
        if (!IsActive) return "El cupón está inactivo.";
        // Both dates are inclusive, so a coupon is still usable on its ValidTo day.
        if (ValidFrom is { } from && today < from) return $"El cupón vale desde el {from:dd/MM/yyyy}.";
        if (ValidTo is { } to && today > to) return "El cupón ya venció.";
        if (MaxUses is { } max && Uses >= max) return "El cupón ya se usó todas las veces permitidas.";
        if (MaxUsesPerCustomer is { } limit)
        {
            // A per-customer coupon is refused for a final consumer before any usage count is
            // compared.
            if (finalConsumer) return "Este cupón es por cliente: asigne el cliente a la venta.";
            if (usesByCustomer >= limit) return "Este cliente ya usó el cupón las veces permitidas.";
        }
        return null;
    }

    /// <summary>
    /// This does not check CannotUse or MaxUses. The caller must check first, or Uses can exceed
    /// the limit.
    /// </summary>
    public void Redeem() => Uses++;

    /// <summary>Las sedes donde se acepta (el valor guardado).</summary>
    public string? BranchIds { get; private set; }

    /// <summary>Las sedes donde se acepta (vacío, todas).</summary>
    public IReadOnlyList<Guid> Branches => BranchScope.Parse(BranchIds);

    /// <summary>Pone las sedes donde se acepta: ninguna en la lista, todas.</summary>
    public void SetBranches(IEnumerable<Guid> branchIds) => BranchIds = BranchScope.Format(branchIds);

    /// <summary>Mensaje si el cupón no vale en esta sede.</summary>
    public string? CannotUseIn(Guid? branchId) =>
        BranchScope.Includes(BranchIds, branchId) ? null : "Este cupón no se acepta en esta sede.";
}
