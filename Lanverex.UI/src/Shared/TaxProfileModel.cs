using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Editable model of the issuer's fiscal profile.
/// </summary>
public sealed class TaxProfileModel
{
    /// <summary>Profiles start as a legal entity.</summary>
    public PersonType PersonType { get; set; } = PersonType.Company;

    /// <summary>
    /// TradeName, ContactPerson, CityCode and PersonType are not counted by HasData, so setting
    /// only these reports no data.
    /// </summary>
    public string? TradeName { get; set; }
    public string? ContactPerson { get; set; }
    public string? DepartmentCode { get; set; }
    public string? CityCode { get; set; }
    public string? PostalCode { get; set; }

    /// <summary>49 = no responsable de IVA; 48 = responsable.</summary>
    public string Regime { get; set; } = "49";

    /// <summary>ZZ = not applicable (no responsable de IVA); 01 = IVA, 04 = INC.</summary>
    public string TaxScheme { get; set; } = "ZZ";

    /// <summary>Fiscal responsibilities (RUT obligado tributario), e.g. O-23, R-99-PN.</summary>
    public IReadOnlyCollection<string> Responsibilities { get; set; } = ["R-99-PN"];

    /// <summary>
    /// Whether anything departs from the defaults: a department or postal code, a regime other
    /// than 49, a scheme other than ZZ, or a responsibility other than R-99-PN.
    /// </summary>
    public bool HasData =>
        DepartmentCode is not null
        || PostalCode is not null
        || Regime != "49"
        || TaxScheme != "ZZ"
        || Responsibilities.Any(r => r != "R-99-PN");

    /// <summary>
    /// A missing profile gives the defaults: legal entity, regime 49, scheme ZZ and responsibility
    /// R-99-PN. The responsibility list is copied, so edits leave the DTO untouched.
    /// </summary>
    public static TaxProfileModel From(TaxProfileDto? t) => t is null
        ? new()
        : new TaxProfileModel
        {
            PersonType = t.PersonType,
            TradeName = t.TradeName,
            ContactPerson = t.ContactPerson,
            DepartmentCode = t.DepartmentCode,
            CityCode = t.CityCode,
            PostalCode = t.PostalCode,
            Regime = t.Regime,
            TaxScheme = t.TaxScheme,
            Responsibilities = t.ResponsibilityList.ToList()
        };

    /// <summary>
    /// Country is always CO. Responsibilities are joined with ';', so O-23 and R-99-PN become
    /// "O-23;R-99-PN".
    /// </summary>
    public TaxProfileDto ToDto() => new(
        PersonType, TradeName, ContactPerson, "CO", DepartmentCode, CityCode,
        PostalCode, Regime, TaxScheme, string.Join(';', Responsibilities));
}
