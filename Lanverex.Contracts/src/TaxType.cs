/*
 * A tax type enum numbered 1 to 5, so 0 is no member.
 */
namespace Lanverex.Contracts;

// ── Catalog ──

public enum TaxType
{
    Iva = 1,
    Inc = 2,
    Exempt = 3,
    Excluded = 4,
    LiquorTax = 5,
}
