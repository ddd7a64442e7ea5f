/*
 * Declares currency administration: one overview read; saves for currencies, rate types and
 * settings; rate setting and per-type history; the rates used at the point of sale; and resolution
 * of a rate proposal.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

public interface ICurrenciesClient
{
    Task<CurrenciesOverviewDto> GetCurrenciesAsync(CancellationToken ct = default);
    Task<CurrencyDto> SaveCurrencyAsync(Guid? id, SaveCurrencyRequest request, CancellationToken ct = default);
    Task<ExchangeRateTypeDto> SaveRateTypeAsync(Guid? id, SaveExchangeRateTypeRequest request,
        CancellationToken ct = default);
    Task<CurrenciesOverviewDto> SaveCurrencySettingsAsync(CurrencySettingsDto request, CancellationToken ct = default);
    Task<ExchangeRateTypeDto> SetRateAsync(SetExchangeRateRequest request, CancellationToken ct = default);
    Task<IReadOnlyList<ExchangeRateDto>> GetRateHistoryAsync(Guid rateTypeId, CancellationToken ct = default);
    Task<PosRatesDto> GetPosRatesAsync(CancellationToken ct = default);
    /// <summary>
    /// The apply flag decides what is done with the proposal, and the call returns the full
    /// currencies overview.
    /// </summary>
    Task<CurrenciesOverviewDto> ResolveRateProposalAsync(Guid proposalId, bool apply,
        CancellationToken ct = default);
}
