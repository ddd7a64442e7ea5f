/*
 * Carries one imported exchange rate, with an optional note, as an immutable value.
 */
using Lanverex.Domain.Currencies;

namespace Lanverex.Application.Retail;

/// <summary>
/// Two instances are equal when all five fields are equal.
/// </summary>
public sealed record ImportedRate(
    ExchangeRateSource Source,
    string CurrencyCode,
    decimal Value,
    DateTime EffectiveUtc,
    string? Note = null);
