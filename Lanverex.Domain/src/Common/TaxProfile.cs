namespace Lanverex.Domain.Common;

/// <summary>
/// Datos tributarios de un tercero (cliente o proveedor) para la factura electrónica: tipo de
/// persona, ubicación DANE, régimen, tributo y responsabilidades. Es un valor del tercero, no una entidad.
/// </summary>
public class TaxProfile
{
    /// <summary>1 = persona natural, 2 = jurídica.</summary>
    public int PersonType { get; private set; } = 1;
    public string? TradeName { get; private set; }
    public string? ContactPerson { get; private set; }
    public string? CountryCode { get; private set; } = "CO";
    public string? DepartmentCode { get; private set; }
    public string? CityCode { get; private set; }
    public string? PostalCode { get; private set; }

    /// <summary>48 = responsable de IVA; 49 = no responsable.</summary>
    public string Regime { get; private set; } = "49";

    /// <summary>01 = IVA, 04 = INC, ZA = IVA e INC, ZZ = no aplica.</summary>
    public string TaxScheme { get; private set; } = "ZZ";

    /// <summary>Responsabilidades fiscales separadas por ';', p. ej. "O-23;R-99-PN".</summary>
    public string Responsibilities { get; private set; } = "R-99-PN";

    public void Update(int personType, string? tradeName, string? contactPerson, string? countryCode,
        string? departmentCode, string? cityCode, string? postalCode,
        string? regime, string? taxScheme, IEnumerable<string> responsibilities)
    {
        var postal = Fields.Digits(postalCode?.Trim(), "el código postal", 10, 1);

        PersonType = personType;
        TradeName = Fields.Optional(tradeName, "el nombre comercial", 150);
        ContactPerson = Fields.Optional(contactPerson, "la persona de contacto", 100);
        CountryCode = Clean(countryCode)?.ToUpperInvariant();
        DepartmentCode = Clean(departmentCode);
        CityCode = Clean(cityCode);
        PostalCode = postal;
        Regime = Clean(regime) ?? "49";
        TaxScheme = Clean(taxScheme)?.ToUpperInvariant() ?? "ZZ";
        Responsibilities = string.Join(';', responsibilities
            .Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim().ToUpperInvariant()).Distinct());
    }

    /// <summary>Lo que una factura electrónica exige del tercero: departamento, municipio y dirección.</summary>
    public void EnsureComplete(string? address)
    {
        if (DepartmentCode is null || CityCode is null)
            throw new DomainException("tax.location_required", "Indique el departamento y el municipio.");
        if (string.IsNullOrWhiteSpace(address))
            throw new DomainException("tax.address_required", "Indique la dirección.");
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
