/*
 * Immutable record bundling point-of-sale currency codes, an optional price rate type, the IGTF
 * percent, a current-rate flag, and the currency and rate lists.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Lanverex.Contracts;

public sealed record PosRatesDto(
    string LegalCurrency,
    string ReferenceCurrency,
    Guid?   PriceRateTypeId,
    decimal IgtfPercent,
    bool    RequireCurrentRate,
    IReadOnlyList<CurrencyInfoDto> Currencies,
    IReadOnlyList<ExchangeRateTypeDto> Rates);
