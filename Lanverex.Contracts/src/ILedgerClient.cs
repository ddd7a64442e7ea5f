/*
 * Declares the accounting contract: chart of accounts, journal entries with optional filters, the
 * accounting lock and its reopening, and closing or reversing a year.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>Contabilidad: plan de cuentas, asientos, bloqueo contable y cierre de año.</summary>
public interface ILedgerClient
{
    Task<IReadOnlyList<LedgerAccountDto>> GetLedgerAccountsAsync(CancellationToken ct = default);

    Task<LedgerAccountDto> CreateLedgerAccountAsync(CreateLedgerAccountRequest request, CancellationToken ct = default);

    /// <summary>
    /// Accounts are updated by their string code rather than by a Guid.
    /// </summary>
    Task<LedgerAccountDto> UpdateLedgerAccountAsync(string code, UpdateLedgerAccountRequest request, CancellationToken ct = default);

    /// <summary>
    /// Every filter is optional. thirdParty is declared after the token, so it is set by name.
    /// </summary>
    Task<IReadOnlyList<JournalEntryDto>> GetJournalEntriesAsync(DateOnly? from = null, DateOnly? to = null,
        string? voucher = null, string? account = null, CancellationToken ct = default, string? thirdParty = null);

    Task<AccountingLockDto> GetAccountingLockAsync(CancellationToken ct = default);

    Task<AccountingLockDto> ReopenAccountingAsync(ReopenAccountingRequest request, CancellationToken ct = default);

    /// <summary>
    /// The year-close state is read per calendar year, given as an int.
    /// </summary>
    Task<YearCloseDto> GetYearCloseAsync(int year, CancellationToken ct = default);

    Task<YearCloseDto> CloseYearAsync(YearCloseRequest request, CancellationToken ct = default);

    /// <summary>
    /// Takes the same YearCloseRequest as CloseYearAsync and returns the same YearCloseDto.
    /// </summary>
    Task<YearCloseDto> ReverseYearCloseAsync(YearCloseRequest request, CancellationToken ct = default);
}
