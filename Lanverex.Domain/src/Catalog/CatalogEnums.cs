namespace Lanverex.Domain.Catalog;

/// <summary>Kind of product.</summary>
public enum ProductKind
{
    /// <summary>Not chosen yet: the database stores Standard in its place.</summary>
    NotSet = 0,
    /// <summary>
    /// Starts at 1, so the default value 0 is not a declared member.
    /// </summary>
    Standard = 1,
    Kit = 2,
    VariantTemplate = 3,
    Service = 4,
}

/// <summary>How a product is sold.</summary>
public enum SaleMode
{
    Unit = 1,
    Weight = 2,
    Measure = 3,
}

/// <summary>Tax treatment of a product.</summary>
public enum TaxKind
{
    /// <summary>
    /// Also starts at 1, so 0 is not a member.
    /// </summary>
    Iva = 1,
    Inc = 2,
    Exempt = 3,
    Excluded = 4,
    LiquorTax = 5,

    // Other names of the same kinds: the general consumption tax (IVA, VAT), the consumption tax
    // on meals (INC) and the sale not subject to the tax.
    Vat = Iva,
    Consumption = Iva,
    ConsumptionMeal = Inc,
    NotSubject = Excluded,
}
