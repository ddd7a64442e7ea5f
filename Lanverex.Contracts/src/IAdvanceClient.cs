/*
 * Typed contract for advances, keyed by an AdvancePartyKind and, for a single party, its Guid.
 * Balances are listed per kind with a pendingOnly flag, while a party's advances are listed one by
 * one. Only customers have a dedicated receive call; GiveAdvanceAsync takes any kind, and applying
 * an advance returns an AdvanceBalanceDto.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>Cliente tipado de anticipos.</summary>
public interface IAdvanceClient
{
    Task<IReadOnlyList<AdvanceBalanceDto>> GetAdvanceBalancesAsync(AdvancePartyKind party, bool pendingOnly, CancellationToken ct = default);
    Task<IReadOnlyList<AdvanceDto>> GetAdvancesAsync(AdvancePartyKind party, Guid partyId, CancellationToken ct = default);
    Task<AdvanceDto> ReceiveCustomerAdvanceAsync(Guid customerId, ReceivePaymentRequest r, CancellationToken ct = default);
    Task<AdvanceDto> GiveAdvanceAsync(AdvancePartyKind party, GiveAdvanceRequest r, CancellationToken ct = default);
    Task<AdvanceBalanceDto> ApplyAdvanceAsync(AdvancePartyKind party, Guid partyId, ApplyAdvanceRequest r, CancellationToken ct = default);
    Task<PrintDocumentDto> GetAdvancePrintAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<NamedOption>> GetCashSuppliersAsync(CancellationToken ct = default);
    Task<IReadOnlyList<NamedOption>> GetCashEmployeesAsync(CancellationToken ct = default);
}
