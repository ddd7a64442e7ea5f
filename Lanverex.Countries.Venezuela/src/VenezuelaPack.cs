/*
 * Supplies the Venezuelan country configuration through one object that implements the pack,
 * tax-id, seed and business-fiscal interfaces, so TaxIds, Seeds and Business all return the
 * instance itself. The seed methods build new lists of tax rates, accounts, payment methods,
 * currencies, exchange-rate types and retentions on each call, while Profile, Terms, Regimes and
 * Divisions1 are built once per instance. ResolveLocation validates the state against Divisions1,
 * and business RIFs and customer RIF documents both go through Rif.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Sales;

namespace Lanverex.Countries.Venezuela;

public sealed class VenezuelaPack : ICountryPack, ITaxIdRules, ICountrySeeds, IBusinessFiscalRules
{
    public const string CountryCode = "VE";
    /// <summary>
    /// Same code as the special-taxpayer entry in Regimes.
    /// </summary>
    public const string SpecialTaxpayer = "ESP";
    /// <summary>Código de la tasa de referencia BCV en dólares.</summary>
    public const string BcvDollar = "BCV-USD";

    public string Code => CountryCode;
    public string Name => "Venezuela";
    public ITaxIdRules TaxIds => this;
    public ICountrySeeds Seeds => this;
    public IBusinessFiscalRules Business => this;
    /// <summary>
    /// False because the municipality is typed in rather than picked from a list, and
    /// ResolveLocation stores division2 as free text without checking it against any list.
    /// </summary>
    public bool Division2Catalog => false;

    #region Ubicación del negocio
    /// <summary>El estado se elige del catálogo fijo; el municipio llega escrito y se
    /// guarda recortado, con hasta 80 caracteres.</summary>
    public BusinessLocation ResolveLocation(string? division1, string? division2)
    {
        // A blank state becomes null, so a location with no state is accepted; otherwise " m "
        // becomes "M" before the lookup, because the Divisions1 codes are single upper-case
        // letters.
        var state = string.IsNullOrWhiteSpace(division1) ? null : division1.Trim().ToUpperInvariant();
        // Linear search over the 25 states, so an unlisted code such as "Q" throws instead of
        // being stored.
        if (state is not null && Divisions1.All(d => d.Code != state))
            throw new DomainException("business.state_unknown", "Elija un estado de la lista.");
        // The municipality keeps the case it was typed in; only surrounding spaces are removed.
        var town = string.IsNullOrWhiteSpace(division2) ? null : division2.Trim();
        // The 80-character limit is checked after trimming, so leading and trailing spaces do not
        // count toward it.
        if (town is not null && town.Length > 80)
            throw new DomainException("business.town_length", "El municipio admite hasta 80 caracteres.");
        return new BusinessLocation(state, null, town);
    }
    #endregion

    #region Tax identifier
    public string BusinessLabel => "RIF";
    public string NormalizeBusinessTaxId(string? raw)
        => string.IsNullOrWhiteSpace(raw) ? string.Empty : Rif.Normalize(raw);
    public string Display(string taxId) => Rif.Display(taxId);
    #endregion

    #region Seeds
    /// <summary>IVA 16 % general, 8 % reducido y 31 % lujo.</summary>
    public IReadOnlyList<TaxRate> TaxRates() =>
    [
        new("G", "IVA general 16 %", TaxKind.Vat, 16m),
        new("R", "IVA reducido 8 %", TaxKind.Vat, 8m),
        new("A", "IVA general + lujo 31 %", TaxKind.Vat, 31m),
        new("E", "Exento", TaxKind.Exempt, 0m),
        new("EXO", "Exonerado", TaxKind.Exempt, 0m),
        new("NS", "No sujeto", TaxKind.NotSubject, 0m),
    ];

    public IReadOnlyList<(string Code, string Name, AccountNature Nature)> ChartOfAccounts() =>
        VenezuelaChartOfAccounts.Accounts;

    /// <summary>
    /// Foreign-currency cash, Zelle and Binance are passed through Foreign to tie them to a
    /// currency, while Pago móvil, bank transfer and Cashea are left without one.
    /// </summary>
    public IReadOnlyList<PaymentMethodConfig> PaymentMethods() =>
    [
        Foreign(new("Efectivo dólares", PaymentMethod.Cash, false, 2, false), "USD"),
        Foreign(new("Efectivo euros", PaymentMethod.Cash, false, 3, false), "EUR"),
        new("Pago móvil", PaymentMethod.Electronic, true, 4, false),
        new("Transferencia bancaria", PaymentMethod.Electronic, true, 5, false),
        Foreign(new("Zelle", PaymentMethod.Electronic, true, 6, false), "USD"),
        Foreign(new("Binance (USDT)", PaymentMethod.Electronic, true, 7, false), "USD"),
        new("Cashea", PaymentMethod.PayLater, true, 12, false),
    ];

    /// <summary>
    /// Changes the given config in place through SetCurrency and returns the same instance, so it
    /// can be used inline inside the collection expression.
    /// </summary>
    static PaymentMethodConfig Foreign(PaymentMethodConfig method, string currency)
    {
        method.SetCurrency(currency, null, true);
        return method;
    }

    /// <summary>
    /// COP is set to 0 decimals, while VES, USD and EUR use 2.
    /// </summary>
    public IReadOnlyList<Currency> Currencies() =>
    [
        new("VES", "Bolívar", "Bs.", 2),
        new("USD", "Dólar estadounidense", "US$", 2),
        new("EUR", "Euro", "€", 2),
        new("COP", "Peso colombiano", "COP", 0),
    ];

    /// <summary>
    /// Only the BCV-USD entry passes true as its last argument, and the COP rate type uses the same
    /// code as the COP currency.
    /// </summary>
    public IReadOnlyList<ExchangeRateType> RateTypes() =>
    [
        new(BcvDollar, "BCV dólar", "USD", ExchangeRateSource.Bcv, true),
        new("BCV-EUR", "BCV euro", "EUR", ExchangeRateSource.Bcv, false),
        new("MERCADO", "Mercado (promedio)", "USD", ExchangeRateSource.Market, false),
        new("PROPIA", "Tasa propia", "USD", ExchangeRateSource.Manual, false),
        new("COP", "Peso colombiano", "COP", ExchangeRateSource.Manual, false),
    ];

    /// <summary>
    /// Prices default to the BCV dollar rate type, the same constant that RateTypes declares.
    /// </summary>
    public string DefaultPriceRateType => BcvDollar;
    /// <summary>Impuesto del 3 % sobre los pagos en divisa.</summary>
    public decimal ForeignPaymentTaxPercent => 3m;

    /// <summary>
    /// Percentages are written as whole numbers, like the tax rates: the IVA retentions are 75 and
    /// 100, and the ISLR ones are 2 and 5.
    /// </summary>
    public IReadOnlyList<RetentionConcept> Retentions() =>
    [
        new(RetentionKind.Vat, "RETENCIÓN IVA 75 %", 75m, 0m),
        new(RetentionKind.Vat, "RETENCIÓN IVA 100 %", 100m, 0m),
        new(RetentionKind.Source, "ISLR SERVICIOS PERSONA JURÍDICA 2 %", 2m, 0m),
        new(RetentionKind.Source, "ISLR HONORARIOS PERSONA JURÍDICA 5 %", 5m, 0m),
        new(RetentionKind.Source, "ISLR ARRENDAMIENTO 5 %", 5m, 0m),
    ];
    #endregion

    /// <summary>
    /// These are static so the Profile initializer can refer to them. They repeat the code, name,
    /// symbol and decimals of the VES and USD entries in Currencies.
    /// </summary>
    public static CurrencyInfoDto Bolivar { get; } = new("VES", "Bolívar", "Bs.", 2);
    public static CurrencyInfoDto Dollar { get; } = new("USD", "Dólar estadounidense", "US$", 2);

    // ── Display / profile ──────────────────────────────────────────────────
    public CountryProfile Profile { get; } = new(
        Culture: "es-VE",
        TimeZoneId: "America/Caracas",
        PhonePrefix: "58",
        LegalCurrency: Bolivar,
        ReferenceCurrency: Dollar,
        Rounding: new RoundingPolicy(2, MidpointRounding.AwayFromZero, 0m),
        Bills: [5m, 10m, 20m, 50m, 100m, 200m, 500m],
        Coins: [0.50m, 1m],
        HasPayroll: false,
        FiscalPrinters: true);

    /// <summary>
    /// Maps generic term keys to Venezuelan wording. Both the tax-id key and the tax-registration
    /// key map to "RIF".
    /// </summary>
    public IReadOnlyDictionary<string, string> Terms { get; } = new Dictionary<string, string>
    {
        ["autoridad_tributaria"] = "SENIAT",
        ["id_tributario"] = "RIF",
        ["registro_tributario"] = "RIF",
        ["id_personal"] = "Cédula de identidad",
        ["division_1"] = "Estado",
        ["division_2"] = "Municipio",
        ["division_3"] = "Parroquia",
        ["iva"] = "IVA",
        ["factura"] = "Factura",
        ["codigo_fiscal"] = "Número de control",
        ["autorizacion_numeracion"] = "Providencia administrativa",
        ["consumidor_final"] = "Consumidor final",
        ["documento_pos"] = "DOCUMENTO NO FISCAL",
        ["devolucion_pos"] = "DEVOLUCIÓN NO FISCAL",
    };

    public IReadOnlyList<CodeNameDto> Regimes { get; } =
    [
        new("ORD", "Contribuyente ordinario"),
        new("ESP", "Contribuyente especial"),
        new("FOR", "Contribuyente formal"),
    ];

    /// <summary>
    /// The codes are the single letters ResolveLocation compares against after upper-casing. The
    /// list is ordered by state name, not by code.
    /// </summary>
    public IReadOnlyList<CodeNameDto> Divisions1 { get; } =
    [
        new("Z", "Amazonas"),
        new("B", "Anzoátegui"),
        new("C", "Apure"),
        new("D", "Aragua"),
        new("E", "Barinas"),
        new("F", "Bolívar"),
        new("G", "Carabobo"),
        new("H", "Cojedes"),
        new("Y", "Delta Amacuro"),
        new("W", "Dependencias Federales"),
        new("A", "Distrito Capital"),
        new("I", "Falcón"),
        new("J", "Guárico"),
        new("X", "La Guaira"),
        new("K", "Lara"),
        new("L", "Mérida"),
        new("M", "Miranda"),
        new("N", "Monagas"),
        new("O", "Nueva Esparta"),
        new("P", "Portuguesa"),
        new("R", "Sucre"),
        new("S", "Táchira"),
        new("T", "Trujillo"),
        new("U", "Yaracuy"),
        new("V", "Zulia"),
    ];

    /// <summary>
    /// A single rules instance is created per pack and used for customer identity documents.
    /// </summary>
    public Lanverex.Domain.Customers.IPartyDocumentRules PartyDocuments { get; } = new VenezuelaPartyDocuments();
}
