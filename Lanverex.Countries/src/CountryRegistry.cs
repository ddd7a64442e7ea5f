using Lanverex.Contracts;
using Lanverex.Domain.Common;

namespace Lanverex.Countries;

/// <summary>
/// Los paquetes que el compilado conoce. Lanzar un país es sumar un <see cref="ICountryPack"/> a
/// la colección: nada de esto cambia nunca — ni el frontend (lee la descripción que el servidor
/// entrega), ni el esquema (cada país siembra los suyos al crear una empresa).
/// </summary>
public sealed class CountryRegistry
{
    private readonly IReadOnlyDictionary<string, ICountryPack> _packs;

    /// <summary>
    /// ToDictionary throws if two packs share a code, compared case-insensitively, so "co" and "CO"
    /// would collide when the registry is built.
    /// </summary>
    public CountryRegistry(IEnumerable<ICountryPack> packs) =>
        _packs = packs.ToDictionary(p => p.Code, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The sort uses the current culture, so the order of All and Options can vary with the culture
    /// of the request.
    /// </summary>
    public IEnumerable<ICountryPack> All => _packs.Values.OrderBy(p => p.Name, StringComparer.CurrentCulture);

    /// <summary>
    /// This returns false for a null or unknown code instead of throwing. It trims the code the
    /// same way Get does, so the two agree.
    /// </summary>
    public bool Supports(string code) => code is not null && _packs.ContainsKey(code.Trim());

    public ICountryPack Get(string code)
    {
        // A null code is reported as an unsupported country, not as a null argument.
        if (code is null || !_packs.TryGetValue(code.Trim(), out var pack))
            throw new DomainException("country.unsupported", $"Lanverex aún no trabaja en el país «{code}».");
        return pack;
    }

    public IReadOnlyList<CountryOptionDto> Options() =>
        All.Select(p => new CountryOptionDto(p.Code, p.Name, p.Profile.TimeZoneId, p.TaxIds.BusinessLabel, p.Profile.LegalCurrency.Code))
           .ToList();

    /// <summary>
    /// La descripción total de un país: lo que el frontend necesita para gobernarse solo. Si este
    /// método devuelve un booleano, ese booleano es público — cuidado.
    /// </summary>
    public static CountryInfoDto Describe(ICountryPack pack, CurrencyInfoDto? referenceCurrency = null)
    {
        var p = pack.Profile;
        return new CountryInfoDto(
            pack.Code, pack.Name, p.Culture, p.TimeZoneId, p.PhonePrefix,
            p.LegalCurrency,
            referenceCurrency ?? p.ReferenceCurrency,
            p.Rounding.CashIncrement, p.Bills, p.Coins, pack.Terms,
            pack.Business.Regimes, pack.Business.Divisions1, pack.Business.Division2Catalog,
            p.FiscalPrinters,
            pack.TaxIds.PartyDocuments?.Options.Select(o => new Lanverex.Contracts.DocumentOptionDto((CustomerDocType)o.Item1, o.Item2, o.Item3, o.Item4)).ToList());
    }
}
