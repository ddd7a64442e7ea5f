using Lanverex.Contracts;
using Lanverex.Domain.Common;

namespace Lanverex.Application.Retail;

/// <summary>
/// Maps and merges the fiscal data that a party or the business carries. Shared so a customer, a
/// supplier and the business all validate against the same catalogs.
/// </summary>
public static class TaxProfiles
{
    /// <summary>
    /// Applies <paramref name="source"/> onto <paramref name="target"/>, validating the DANE codes and,
    /// when <paramref name="required"/>, that the fields this jurisdiction string is billed to are present. Null
    /// <paramref name="source"/> leaves the profile untouched — how a bare partner create avoids wiping data
    /// another screen owns.
    /// </summary>
    public static void Apply(TaxProfile target, TaxProfileDto? source, string address, bool required)
    {
        // With no source the profile is left as it is, but the required checks below still run
        // against what it already holds.
        if (source is not null)
        {
            // Checked before Update, so an unknown town throws while the profile is still
            // unchanged.
            if (CountryFormat.Current.Division2Catalog && source.CityCode is { } town && DaneCatalog.Find(town) is null)
                throw new AppException(AppErrorKind.Validation, "tax.city_unknown",
                    "El municipio no está en la lista del DANE.");

            // The free 3-number code only means anything in a Colombian base; a foreign one builds its
            // own divisions, so anything typed here is dropped rather than saved.
            var countryCode = CountryFormat.Current.Division2Catalog ? source.CountryCode : CountryFormat.Current.Code;

            target.Update((int)source.PersonType, source.TradeName, source.ContactPerson,
                countryCode, source.DepartmentCode, source.CityCode, source.PostalCode,
                source.Regime, source.TaxScheme, source.ResponsibilityList);
        }

        // The mapping above runs whether or not the data is required; only the completeness checks
        // are skipped.
        if (!required) return;

        // A Colombian base leaves the full completeness rules to the profile itself.
        if (CountryFormat.Current.Division2Catalog)
            target.EnsureComplete(address);
        else
        {
            // Outside an officially listed jurisdiction the division/city pair is up to the tenant, but
            // the division itself is still the minimum a bill needs.
            if (target.DepartmentCode is null)
                throw new AppException(AppErrorKind.Validation, "tax.location_required",
                    $"Indique el {CountryFormat.Term("division_1", "estado").ToLowerInvariant()}.");
            // An address of only whitespace counts as missing.
            if (string.IsNullOrWhiteSpace(address))
                throw new AppException(AppErrorKind.Validation, "tax.address_required",
                    "Indique la dirección.");
        }
    }

    public static TaxProfileDto ToDto(TaxProfile t) => new(
        (PersonType)t.PersonType, t.TradeName, t.ContactPerson, t.CountryCode,
        t.DepartmentCode, t.CityCode, t.PostalCode, t.Regime, t.TaxScheme, t.Responsibilities);
}
