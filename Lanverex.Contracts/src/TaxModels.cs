namespace Lanverex.Contracts;

/// <summary>Tax data of the taxpayer.</summary>
public sealed record TaxProfileDto(PersonType PersonType = PersonType.Natural,
    string? TradeName = null, string? ContactPerson = null, string? CountryCode = "CO",
    string? DepartmentCode = null, string? CityCode = null, string? PostalCode = null,
    string Regime = "49", string TaxScheme = "ZZ", string Responsibilities = "R-99-PN")
{
    public static readonly TaxProfileDto Empty = new(Lanverex.Contracts.PersonType.Natural);

    /// <summary>
    /// Entries are split on ';' and blank entries are dropped, so an empty string yields an empty
    /// list.
    /// </summary>
    public IReadOnlyList<string> ResponsibilityList =>
        Responsibilities.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}

/// <summary>Which tax fields are required to attach a third party.</summary>
public sealed record PartySettingsDto(bool RequireCustomerTaxData, bool RequireSupplierTaxData, bool RequireCustomerEmail);

/// <summary>Which additional taxes apply by default on sales, and the suggested VAT rate.</summary>
public sealed record TaxDefaultsDto(Guid? DefaultTaxRateId, bool LiquorTax, bool SugaryDrinkTax, bool UltraProcessedTax,
    Guid? SuggestedTaxRateId = null, Guid? EffectiveTaxRateId = null,
    bool VatResponsible = true, bool LiquorTaxInvoiced = true)
{
    public bool AnyAdditional => LiquorTax || SugaryDrinkTax || UltraProcessedTax;
}

/// <summary>Catalogs of DIAN codes used in the tax profile.</summary>
public static class TaxCatalog
{
    public static readonly IReadOnlyList<(string Code, string Name)> Regimes = [("48", "Responsable de IVA"), ("49", "No responsable de IVA")];
    public static readonly IReadOnlyList<(string Code, string Name)> TaxSchemes =
    [
        ("01", "IVA"), ("04", "INC"), ("ZA", "IVA e INC"), ("ZZ", "No aplica"),
    ];
    public static readonly IReadOnlyList<(string Code, string Name)> Responsibilities =
    [
        ("O-13", "Gran contribuyente"), ("O-15", "Autorretenedor"), ("O-23", "Agente de retención IVA"),
        ("O-47", "Régimen simple de tributación"), ("R-99-PN", "No aplica / otros"),
    ];

    /// <summary>Mod-11 DIAN verification digit for a NIT (the part before "-").</summary>
    public static int CheckDigit(string nit)
    {
        int[] primes = [3, 7, 13, 17, 19, 23, 29, 37, 41, 43, 47, 53, 59, 67, 71];
        // A hyphen at index 0 or no hyphen keeps the whole string, so only a suffix after a later
        // hyphen is dropped.
        var body = nit.IndexOf('-') is > 0 and var i ? nit[..i] : nit;
        // Separators such as dots or spaces are discarded, and input with no digits gives 0.
        var digits = new string(body.Where(char.IsAsciiDigit).ToArray());
        var sum = 0;
        // Weights apply from the rightmost digit, and digits beyond the fifteenth are ignored.
        for (var k = 0; k < digits.Length && k < primes.Length; k++)
            sum += (digits[^(k + 1)] - '0') * primes[k];
        var r = sum % 11;
        // Remainders 0 and 1 are returned as is. For example, "12" gives 2·3 + 1·7 = 13, 13 % 11 =
        // 2, so the digit is 9.
        return r <= 1 ? r : 11 - r;
    }
}
