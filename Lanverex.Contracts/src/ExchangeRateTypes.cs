/*
 * Exchange rate type as read, and a save request without Id or rate fields.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Current and CurrentSinceUtc are nullable, allowing a type with no rate.
/// </summary>
public sealed record ExchangeRateTypeDto(
    Guid Id,
    string Code,
    string Name,
    string CurrencyCode,
    ExchangeRateSourceKind Source,
    bool IsOfficial,
    bool IsActive,
    decimal? Current,
    DateTime? CurrentSinceUtc,
    bool IsStale);

public sealed record SaveExchangeRateTypeRequest(
    string Code,
    string Name,
    string CurrencyCode,
    ExchangeRateSourceKind Source,
    bool IsOfficial,
    bool IsActive);
