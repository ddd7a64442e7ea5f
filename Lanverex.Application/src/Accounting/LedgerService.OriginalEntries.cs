/*
 * Finds the original journal entry of a source (sequence 0) and rebuilds its lines or branch,
 * checking entries added in this run before existing ones; it also builds cash-movement posting
 * lines from the configured accounts.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;

namespace Lanverex.Application.Accounting;

/// <inheritdoc cref="ILedgerPoster"/>
public sealed partial class LedgerService : ILedgerPoster
{
    private sealed partial class OriginalEntries(Dictionary<Guid, JournalEntry> added, List<JournalEntry> existing, AccountingAccountsDto accounts)
    {
        /// <summary>
        /// An entry in added wins over any existing one.
        /// </summary>
        internal JournalEntry? Existing(Guid sourceId) => added.GetValueOrDefault(sourceId) ?? existing.FirstOrDefault(e => e.SourceId == sourceId && e.Sequence == 0);

        internal List<LedgerLine>? Reconstruir(Guid sourceId)
        {
            JournalEntry? original = Existing(sourceId);
            // Lines are sorted by LineNo so the copy keeps the original order.
            return original is null ? null : [.. original.Lines.OrderBy(l => l.LineNo).Select(l => new LedgerLine(l.Account, l.ThirdPartyId, l.ThirdPartyName, l.Detail, l.Debit, l.Credit))];
        }

        /// <summary>
        /// Null when there is no original or every line lacks a branch.
        /// </summary>
        internal Guid? Sucursal(Guid sourceId) => Existing(sourceId)?.Lines.Select(l => l.BranchId).FirstOrDefault(b => b is not null);

        internal List<LedgerLine> LineasMovimiento(CashMovement m) =>
            PostingRules.CashMovement(m.Type == CashMovementType.In, m.Amount, m.Reason, m.UserName, accounts, m.Account, m.ThirdPartyName == null ? null : m.ThirdPartyDocument, m.ThirdPartyName);
    }
}
