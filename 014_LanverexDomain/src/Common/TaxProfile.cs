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
        if (personType is not (1 or 2))
            throw new DomainException("tax.person_type", "Elija si es persona natural o jurídica.");
        var department = Clean(departmentCode);
        var city = Clean(cityCode);
        if (city is not null && department is not null && !city.StartsWith(department, StringComparison.Ordinal))
            throw new DomainException("tax.city_department", "El municipio no pertenece al departamento elegido.");
        var postal = Fields.Digits(postalCode?.Trim(), "el código postal", 10, 1);

        PersonType = personType;
        TradeName = Fields.Optional(tradeName, "el nombre comercial", 150) is { } t ? Names.Upper(t) : null;
        ContactPerson = Fields.Optional(contactPerson, "la persona de contacto", 100);
        CountryCode = Clean(countryCode)?.ToUpperInvariant();
        DepartmentCode = department;
        CityCode = city;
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
