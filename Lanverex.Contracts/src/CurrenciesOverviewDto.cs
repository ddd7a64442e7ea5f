/*
 * Bundles currency settings, currencies and exchange rate types into one immutable record, with
 * rate proposals optional and null by default.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Lanverex.Contracts;

public sealed record CurrenciesOverviewDto(
    CurrencySettingsDto Settings,
    IReadOnlyList<CurrencyDto> Currencies,
    IReadOnlyList<ExchangeRateTypeDto> RateTypes,
    IReadOnlyList<RateProposalDto>? Proposals = null);
