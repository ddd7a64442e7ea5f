/*
 * Defines a tax rate by code, name, kind and percent. The constructor creates it active through
 * Update, which runs every check before assigning, so a rejected edit changes nothing.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Catalog;

public class TaxRate : Entity
{
    private TaxRate()
    {
        Code = Name = string.Empty;
    }

    public TaxRate(string code, string name, TaxKind kind, decimal percent)
    {
        Code = Name = string.Empty;
        Update(code, name, kind, percent, true);
    }

    public string Code { get; private set; }
    public string Name { get; private set; }
    public TaxKind Kind { get; private set; }
    public decimal Percent { get; private set; }
    public bool IsActive { get; private set; }

    public void Update(string code, string name, TaxKind kind, decimal percent, bool isActive)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new DomainException("tax.code_required", "El impuesto necesita un código.");

        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("tax.name_required", "El impuesto necesita un nombre.");

        // Only these four kinds are accepted; any other kind is refused with a message saying it
        // is set on each product instead.
        if (kind is not (TaxKind.Exempt or TaxKind.Excluded or TaxKind.Consumption or TaxKind.ConsumptionMeal))
            throw new DomainException("tax.kind", "El ICL se configura en cada producto, no como tarifa de impuesto.");

        // The range is half-open: 0 and 99.99 pass, while 100 is refused.
        if (percent is < 0 or >= 100)
            throw new DomainException("tax.percent_range", "La tarifa debe estar entre 0 y 100 %.");

        // Exempt and excluded must be exactly 0 %, so Excluded at 5 is refused even though it
        // passed the range check.
        if (kind is TaxKind.Exempt or TaxKind.Excluded && percent != 0)
            throw new DomainException("tax.zero_required", "Exento y excluido tienen tarifa 0 %.");

        Code = code.Trim().ToUpperInvariant();
        Name = name.Trim();
        Kind = kind;
        Percent = percent;
        IsActive = isActive;
    }
}
