using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Sales;

namespace Lanverex.Countries.Colombia;

/// <summary>
/// Colombian country pack: NIT with the DIAN check digit, IVA and INC, the PUC chart of accounts,
/// the DANE catalog of departments and towns, payroll and DIAN electronic invoicing. Like the
/// Venezuelan pack, it serves as its own tax-ID rules, seeds and business rules.
/// </summary>
public sealed class ColombiaPack : ICountryPack, ITaxIdRules, ICountrySeeds, IBusinessFiscalRules
{
    public const string CountryCode = "CO";
    /// <summary>Código de la tasa representativa del mercado (dólar).</summary>
    public const string Trm = "TRM";

    public string Code => CountryCode;
    public string Name => "Colombia";
    public ITaxIdRules TaxIds => this;
    public ICountrySeeds Seeds => this;
    public IBusinessFiscalRules Business => this;
    public bool Division2Catalog => true;

    #region Ubicación del negocio
    /// <summary>El departamento y el municipio se eligen del catálogo DANE; el municipio debe ser
    /// del departamento. Un departamento vacío no fija lugar.</summary>
    public BusinessLocation ResolveLocation(string? division1, string? division2)
    {
        var department = string.IsNullOrWhiteSpace(division1) ? null : division1.Trim();
        if (department is null) return new BusinessLocation(null, null, null);
        if (DaneCatalog.DepartmentName(department) is null)
            throw new DomainException("business.department_unknown", "Elija un departamento de la lista.");
        if (string.IsNullOrWhiteSpace(division2)) return new BusinessLocation(department, null, null);
        var town = DaneCatalog.Find(division2.Trim());
        if (town is null || town.DepartmentCode != department)
            throw new DomainException("business.town_unknown", "Elija un municipio del departamento.");
        return new BusinessLocation(department, town.Code, town.Name);
    }
    #endregion

    #region Tax identifier
    public string BusinessLabel => "NIT";
    /// <summary>Solo los dígitos del NIT, sin el de verificación: "900.123.456-7" da "900123456".</summary>
    public string NormalizeBusinessTaxId(string? raw) => Lanverex.Domain.Common.TaxIds.Digits(raw);
    /// <summary>"900123456" se muestra "900123456-8", con el dígito de verificación de la DIAN.</summary>
    public string Display(string taxId)
    {
        var digits = Lanverex.Domain.Common.TaxIds.Digits(taxId);
        return digits.Length == 0 ? taxId : $"{digits}-{Lanverex.Domain.Common.TaxIds.CheckDigit(digits)}";
    }
    #endregion

    #region Seeds
    /// <summary>IVA 19 % y 5 %, impuesto al consumo 8 %, exento y excluido.</summary>
    public IReadOnlyList<TaxRate> TaxRates() =>
    [
        new("IVA19", "IVA 19 %", TaxKind.Iva, 19m),
        new("IVA5", "IVA 5 %", TaxKind.Iva, 5m),
        new("INC8", "Impuesto al consumo 8 %", TaxKind.Inc, 8m),
        new("EXENTO", "Exento", TaxKind.Exempt, 0m),
        new("EXCLUIDO", "Excluido", TaxKind.Excluded, 0m),
    ];

    public IReadOnlyList<(string Code, string Name, AccountNature Nature)> ChartOfAccounts() => PucCatalog.Accounts;

    public IReadOnlyList<PaymentMethodConfig> PaymentMethods() =>
    [
        new("Transferencia bancaria", PaymentMethod.Transfer, true, 3, false),
        new("Nequi", PaymentMethod.Transfer, true, 4, false),
        new("Daviplata", PaymentMethod.Transfer, true, 5, false),
    ];

    public IReadOnlyList<RetentionConcept> Retentions() =>
    [
        new(RetentionKind.Source, "RETENCIÓN EN LA FUENTE COMPRAS 2,5 %", 2.5m, 0m),
        new(RetentionKind.Source, "RETENCIÓN EN LA FUENTE SERVICIOS 4 %", 4m, 0m),
        new(RetentionKind.Vat, "RETENCIÓN DE IVA 15 %", 15m, 0m),
    ];

    public IReadOnlyList<Currency> Currencies() =>
    [
        new("COP", "Peso colombiano", "$", 0),
        new("USD", "Dólar estadounidense", "US$", 2),
    ];

    public IReadOnlyList<ExchangeRateType> RateTypes() =>
    [
        new(Trm, "TRM dólar", "USD", ExchangeRateSource.Manual, true),
    ];

    public string DefaultPriceRateType => Trm;
    /// <summary>Colombia no grava los pagos en divisa.</summary>
    public decimal ForeignPaymentTaxPercent => 0m;
    #endregion

    /// <summary>Same code, name, symbol and decimals as the COP entry in Currencies().</summary>
    public static CurrencyInfoDto Peso { get; } = new("COP", "Peso colombiano", "$", 0);

    /// <summary>Pesos sin decimales; el efectivo se redondea a $50, la moneda más pequeña.</summary>
    public CountryProfile Profile { get; } = new(
        Culture: "es-CO",
        TimeZoneId: "America/Bogota",
        PhonePrefix: "57",
        LegalCurrency: Peso,
        ReferenceCurrency: Peso,
        Rounding: new RoundingPolicy(0, MidpointRounding.AwayFromZero, 50m),
        Bills: [1000m, 2000m, 5000m, 10000m, 20000m, 50000m, 100000m],
        Coins: [50m, 100m, 200m, 500m, 1000m],
        HasPayroll: true,
        HasDianInvoicing: true);

    public IReadOnlyDictionary<string, string> Terms { get; } = new Dictionary<string, string>
    {
        ["autoridad_tributaria"] = "DIAN",
        ["id_tributario"] = "NIT",
        ["registro_tributario"] = "RUT",
        ["id_personal"] = "Cédula de ciudadanía",
        ["division_1"] = "Departamento",
        ["division_2"] = "Municipio",
        ["division_3"] = "Barrio",
        ["iva"] = "IVA",
        ["factura"] = "Factura electrónica",
        ["codigo_fiscal"] = "CUFE",
        ["autorizacion_numeracion"] = "Resolución de facturación",
        ["consumidor_final"] = "Consumidor final",
        ["documento_pos"] = "DOCUMENTO POS",
        ["devolucion_pos"] = "DEVOLUCIÓN POS",
    };

    public IReadOnlyList<CodeNameDto> Regimes { get; } =
        [.. TaxCatalog.Regimes.Select(r => new CodeNameDto(r.Code, r.Name))];

    public IReadOnlyList<CodeNameDto> Divisions1 =>
        [.. DaneCatalog.Departments.Select(d => new CodeNameDto(d.Code, d.Name))];
}
