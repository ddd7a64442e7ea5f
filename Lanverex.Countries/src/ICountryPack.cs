using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;

namespace Lanverex.Countries;

/// <summary>
/// Un lugar fiscal resuelto contra el catálogo del país: el municipio existe y está dentro del
/// departamento (o el país usa catálogo aparte).
/// </summary>
public sealed record BusinessLocation(string Division1, string TownCode, string CityName);

/// <summary>
/// Lo que un país *es*, sin contar su plomería técnica. Si algo en el sistema está escrito en
/// Colombia y debería leerse de aquí, está mal escrito — o falta una propiedad en este tipo.
/// </summary>
public sealed record CountryProfile(
    string Culture,
    string TimeZoneId,
    string PhonePrefix,
    CurrencyInfoDto LegalCurrency,
    CurrencyInfoDto ReferenceCurrency,
    RoundingPolicy Rounding,
    IReadOnlyList<decimal> Bills,
    IReadOnlyList<decimal> Coins,
    bool HasPayroll,
    bool FiscalPrinters = false,
    bool HasDianInvoicing = false);

/// <summary>
/// Reglas de identificación de la empresa (y, cuando el país ya está obligado a facturar, del
/// cliente — <see cref="PartyDocuments"/>): cómo se normalizan y qué tan segura es cada una.
/// </summary>
public interface ITaxIdRules
{
    /// <summary>
    /// The country options list shows this label next to each country.
    /// </summary>
    string BusinessLabel { get; }
    string NormalizeBusinessTaxId(string raw);
    string Display(string taxId);

    /// <summary>Las cédulas válidas del cliente en el país; null = aún no obliga a facturar.</summary>
    IPartyDocumentRules? PartyDocuments => null;
}

/// <summary>
/// Lo fiscal-administrativo del negocio que cambia por país: los marcos tributarios que el
/// formulario ofrece, la organización subnacional, y si esa organización tiene catálogo
/// completo.
/// </summary>
public interface IBusinessFiscalRules
{
    IReadOnlyList<CodeNameDto> Regimes { get; }
    IReadOnlyList<CodeNameDto> Divisions1 { get; }
    /// <summary>
    /// This flag is sent to the frontend, as are the regimes and the first-level divisions.
    /// </summary>
    bool Division2Catalog { get; }

    /// <summary>
    /// El lugar fiscal del negocio: <paramref name="division1"/> es la unidad de
    /// primer nivel; <paramref name="division2"/> es el lugar menor elegido — el municipio en un
    /// país con catálogo de municipios, la localidad, campo libre, o vacío cuando no importa.
    /// Lanza <see cref="Lanverex.Domain.Common.DomainException"/> si el lugar no encaja.
    /// </summary>
    BusinessLocation? ResolveLocation(string division1, string division2);
}

/// <summary>
/// Un país entero, reunido en un solo lugar: qué es, qué considera moneda legal, cómo se cobra en
/// efectivo, quién paga impuestos, de quién dependen el tipo de cambio y el IVA. Trae también su
/// plan de cuentas, sus medios de pago y sus retenciones.
/// </summary>
public interface ICountryPack
{
    /// <summary>
    /// This is the registry key. It is matched case-insensitively after trimming and must be unique
    /// across packs.
    /// </summary>
    string Code { get; }
    string Name { get; }
    CountryProfile Profile { get; }

    /// <summary>
    /// Las palabras propias del país, como les llama: documento, cédula, departamento, barrio,
    /// comuna… El texto es del paquete; el formulario se limita a pedirlas por su <b>rol</b>.
    /// </summary>
    IReadOnlyDictionary<string, string> Terms { get; }
    /// <summary>
    /// When PartyDocuments is null, Describe sends null rather than an empty list.
    /// </summary>
    ITaxIdRules TaxIds { get; }
    ICountrySeeds Seeds { get; }
    IBusinessFiscalRules Business { get; }
}

/// <summary>Datos sembrados por defecto cuando el país se elige para una empresa nueva.</summary>
public interface ICountrySeeds
{
    /// <summary>
    /// DefaultPriceRateType must name one of the codes returned here, because new products are
    /// seeded with it.
    /// </summary>
    IReadOnlyList<TaxRate> TaxRates();
    /// <summary>
    /// Each entry holds an account's code, its name and its nature.
    /// </summary>
    IReadOnlyList<(string Code, string Name, AccountNature Nature)> ChartOfAccounts();
    IReadOnlyList<PaymentMethodConfig> PaymentMethods();
    IReadOnlyList<RetentionConcept> Retentions();
    IReadOnlyList<Currency> Currencies();

    IReadOnlyList<ExchangeRateType> RateTypes();

    decimal ForeignPaymentTaxPercent { get; }

    /// <summary>
    /// Tarifa sembrada para los productos nuevos: debe ser el código de las
    /// <see cref="TaxRates"/> del propio país.
    /// </summary>
    string DefaultPriceRateType { get; }
}
