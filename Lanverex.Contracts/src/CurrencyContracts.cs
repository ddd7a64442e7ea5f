/*
 * Immutable records that carry exchange-rate data between layers: recorded quotes, requests to set
 * a quote, currency settings, and proposed rates paired with a current value.
 */
namespace Lanverex.Contracts;

/// <summary>Cotización registrada para un tipo de tasa en un instante.</summary>
public sealed record ExchangeRateDto(
    Guid Id,
    Guid RateTypeId,
    DateTime EffectiveUtc,
    decimal Value,
    ExchangeRateSourceKind Source,
    string? UserName,
    string? Note);

/// <summary>
/// Input for recording a rate; EffectiveUtc and Note are nullable, so a caller may leave them out.
/// </summary>
public sealed record SetExchangeRateRequest(
    Guid RateTypeId,
    decimal Value,
    DateTime? EffectiveUtc,
    string? Note);

/// <summary>Configuración de divisas.</summary>
public sealed record CurrencySettingsDto(
    string LegalCurrency,
    string ReferenceCurrency,
    Guid? PriceRateTypeId,
    bool RequireCurrentRate,
    decimal IgtfPercent,
    int RateCheckHours = 2,
    bool AutoApplyRates = false);

/// <summary>
/// Proposed rate for a rate type; CurrentValue is nullable and may be absent.
/// </summary>
public sealed record RateProposalDto(
    Guid Id,
    Guid RateTypeId,
    string RateTypeName,
    string CurrencyCode,
    decimal Value,
    DateTime EffectiveUtc,
    decimal? CurrentValue,
    DateTime ReceivedUtc);
