namespace Lanverex.Contracts;

/// <param name="ReferenceCurrency">Foreign reference currency.</param>
/// <param name="CashIncrement">Smallest denomination of cash transactions (COP redondeo $50).</param>
/// <param name="Bills">Bill denominations of the legal currency.</param>
/// <param name="Coins">Coin denominations of the legal currency.</param>
/// <param name="FiscalPrinters">True in a country whose sales go to its own fiscal printers (Venezuela).</param>
/// <param name="PartyDocuments">Identity documents a country's counterparties (customers,
/// suppliers) are registered by. Mirrors <see cref="CustomerDocType"/>. Colombia: null.</param>
public sealed record CountryInfoDto(
    string Code,
    string Name,
    string Culture,
    string TimeZoneId,
    string PhonePrefix,
    CurrencyInfoDto LegalCurrency,
    CurrencyInfoDto ReferenceCurrency,
    decimal CashIncrement,
    IReadOnlyList<decimal> Bills,
    IReadOnlyList<decimal> Coins,
    IReadOnlyDictionary<string, string> Terms,
    IReadOnlyList<CodeNameDto>? Regimes = null,
    IReadOnlyList<CodeNameDto>? Divisions1 = null,
    bool Division2Catalog = false,
    bool FiscalPrinters = false,
    IReadOnlyList<DocumentOptionDto>? PartyDocuments = null);

public sealed record DocumentOptionDto(CustomerDocType Type, string Label, string Short, string Placeholder);
public sealed record CountryOptionDto(string Code, string Name, string TimeZoneId, string TaxIdLabel, string LegalCurrency);

/// <summary>Country context for display formatting.</summary>
public static class CountryFormat
{
    // Fallback when a caller never loaded a country.
    public static CountryInfoDto Fallback { get; } = new(
        "CO", "Colombia", "es-CO", "America/Bogota", "57",
        new CurrencyInfoDto("COP", "Peso colombiano", "$", 0),
        new CurrencyInfoDto("COP", "Peso colombiano", "$", 0),
        50,
        [1000m, 2000m, 5000m, 10000m, 20000m, 50000m, 100000m],
        [50m, 100m, 200m, 500m, 1000m],
        new Dictionary<string, string>());

    /// <summary>Raised after <see cref="Use"/> switches the current country.</summary>
    public static event Action? Changed;

    /// <summary>Applies the host's country choice; updates the ambient culture and notifies parties.</summary>
    public static void Use(CountryInfoDto? country)
    {
        // Records compare by value, so passing a country equal to the current one changes nothing
        // and raises no Changed. A null country is ignored and the previous one stays in effect.
        if (country == null || country == _current) return;
        _current = country;
        _culture = System.Globalization.CultureInfo.GetCultureInfo(country.Culture);
        // These defaults reach new threads and threads that never set their own culture; a thread
        // that already set its culture keeps it.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = _culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = _culture;
        // Handlers run after the country and culture are both updated, so they read the new state.
        Changed?.Invoke();
    }

    public static CountryInfoDto Current => _current;
    public static System.Globalization.CultureInfo Culture => _culture;
    public static CurrencyInfoDto Legal => _current.LegalCurrency;

    /// <summary>The fixed identifier stored for a final consumer; displays as blank where
    /// party documents are configured.</summary>
    public const string FinalConsumerDocument = "222222222222";

    /// <summary>
    /// Display label for a party/customer document number. With party documents configured,
    /// <see cref="FinalConsumerDocument"/> displays as blank, and a letter followed by digits is
    /// hyphenated: ten characters as <c>L-DDDDDDDD-D</c>, any other length as <c>L-DDD…</c>.
    /// Anything else goes out verbatim.
    /// </summary>
    public static string DisplayDocument(string? number)
    {
        string n = number ?? "";
        // The [_, ..] pattern needs a non-null, non-empty list, so a null or empty PartyDocuments
        // keeps every number verbatim.
        if (_current.PartyDocuments is [_, ..] && n == FinalConsumerDocument) return "";
        if (_current.PartyDocuments is [_, ..] && n.Length >= 2 && char.IsAsciiLetter(n[0])
            && n[1..].All(char.IsAsciiDigit))
            return n.Length == 10 ? $"{n[0]}-{n[1..9]}-{n[9]}" : $"{n[0]}-{n[1..]}";
        return n;
    }

    /// <summary>User-visible word for a country-specific tax term; unset or blank terms
    /// fall back to the given text.</summary>
    public static string Term(string key, string fallback)
    {
        // A missing key, a null value and whitespace all give the fallback.
        if (!_current.Terms.TryGetValue(key, out string? v) || string.IsNullOrWhiteSpace(v)) return fallback;
        return v;
    }

    /// <summary>Amount/money/quantity formatting in the legal currency's decimal places and the
    /// current country's culture.</summary>
    public static string Amount(decimal value) => value.ToString("N" + Legal.Decimals, _culture);
    public static string Money(decimal value) => Legal.Symbol + " " + Amount(value);
    /// <summary>A specific currency's formatting rather than the legal currency's.</summary>
    public static string Money(decimal value, CurrencyInfoDto currency) => currency.Symbol + " " + value.ToString("N" + currency.Decimals, _culture);
    /// <summary>
    /// Decimal equality ignores scale, so 3.00 prints "3". Fractions keep up to three places, so
    /// 1.23456 prints as 1.235 in the country's decimal mark. Neither pattern adds group
    /// separators.
    /// </summary>
    public static string Qty(decimal q) => q == decimal.Truncate(q) ? q.ToString("0", _culture) : q.ToString("0.###", _culture);
    /// <summary>
    /// This matches Amount, for callers that take a format string.
    /// </summary>
    public static string AmountFormat => "N" + Legal.Decimals;

    /// <summary>Rounds an amount to the legal currency's decimal places, midpoints away from zero.</summary>
    public static decimal Round(decimal value) => Math.Round(value, Legal.Decimals, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Static initializers run in textual order, so Fallback, declared above, is already set when
    /// this reads it; moving these fields above Fallback would leave them null.
    /// </summary>
    private static CountryInfoDto _current = Fallback;
    private static System.Globalization.CultureInfo _culture = System.Globalization.CultureInfo.GetCultureInfo(Fallback.Culture);
}

/// <summary>
/// Every member reads CountryFormat.Current on each call, so results follow the latest Use.
/// </summary>
public static class RetentionTerms
{
    /// <summary>True in a country with its own fiscal printers (Venezuela: ISLR/IVA). False in
    /// Colombia: fuente/IVA/ICA.</summary>
    static bool Venezuelan => CountryFormat.Current.FiscalPrinters;

    /// <summary>The country's retention types, stable order.</summary>
    public static IReadOnlyList<RetentionType> Kinds => Venezuelan
        ? [RetentionType.Source, RetentionType.Vat]
        : [RetentionType.Source, RetentionType.Vat, RetentionType.Ica];

    /// <summary>Description-grade name — coupons, reportes de caja.</summary>
    public static string Name(RetentionType kind) => kind switch
    {
        RetentionType.Source => Venezuelan ? "Retención de ISLR" : "Retención en la fuente",
        RetentionType.Vat => "Retención de IVA",
        _ => "Retención de ICA",
    };

    /// <summary>Surface-tight label (tables, buttons).</summary>
    public static string Short(RetentionType kind) => kind switch
    {
        RetentionType.Source => Venezuelan ? "Ret. ISLR" : "Retefuente",
        RetentionType.Vat => Venezuelan ? "Ret. IVA" : "ReteIVA",
        _ => "ReteICA",
    };
}
