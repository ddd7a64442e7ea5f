/*
 * Turns voided documents, treasury documents, cash movements and stock movements into ledger data,
 * and keeps the single accounting lock that marks the last closed day. When a document is voided,
 * the branch is found from the document's own row, its cash session or its warehouses, and the
 * posting is rebuilt through PostingRules. The lock is read with FirstOrDefaultAsync and is only
 * changed after a permission check, and each change adds an audit entry.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Accounting;

public sealed partial class LedgerService : ILedgerPoster
{
    private readonly IDataStore data;
    private readonly IClock clock;
    private readonly ReferenceData reference;
    private readonly IUnitOfWork uow;
    private readonly IAuditLog audit;

    public LedgerService(IDataStore data, IClock clock, ReferenceData reference, IUnitOfWork uow, IAuditLog audit)
    {
        this.data = data;
        this.clock = clock;
        this.reference = reference;
        this.uow = uow;
        this.audit = audit;
    }

    /// <summary>
    /// Only retentions add the reference, in parentheses, and only when it is not null. Every kind
    /// without its own arm gets the obligations-payment text.
    /// </summary>
    private static string TreasuryDescription(TreasuryDocument d) => d.Kind switch
    {
        TreasuryKind.RetentionSuffered =>
            "Retenciones que practicó " + d.PartyName + (d.Reference is not null ? " (" + d.Reference + ")" : ""),
        TreasuryKind.CardSettlement => "Consignación del datáfono de " + d.PartyName,
        _ => "Pago de obligaciones a " + d.PartyName,
    };

    /// <summary>
    /// Supplier payments have no branch of their own, so the branch comes from their cash session.
    /// A payment with no session finds no session row.
    /// </summary>
    private async Task<Guid?> VoidedBranchAsync(DocumentVoid v, CancellationToken ct)
    {
        switch (v.Kind)
        {
            case VoidableDocument.CashReceipt:
                return await data.FirstOrDefaultAsync(data.Query<CashReceipt>()
                    .Where(r => r.Id == v.DocumentId)
                    .Select(r => r.BranchId), ct);
            case VoidableDocument.SupplierPayment:
            {
                var sessions = data.Query<SupplierPayment>()
                    .Where(p => p.Id == v.DocumentId && p.CashSessionId != null)
                    .Select(p => p.CashSessionId!.Value);
                return await data.FirstOrDefaultAsync(data.Query<CashSession>()
                    .Where(s => sessions.Contains(s.Id))
                    .Select(s => s.BranchId), ct);
            }
            // Adjustments, vouchers and production documents take their branch from the warehouse
            // of one of their stock movements. When those warehouses belong to several branches,
            // whichever row the query returns first is used.
            case VoidableDocument.Adjustment:
            case VoidableDocument.Voucher:
            case VoidableDocument.Production:
            {
                var warehouses = data.Query<StockMovement>()
                    .Where(m => m.DocumentId == v.DocumentId)
                    .Select(m => m.WarehouseId);
                return await data.FirstOrDefaultAsync(data.Query<Warehouse>()
                    .Where(w => warehouses.Contains(w.Id))
                    .Select(w => w.BranchId), ct);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// The entry of a voided document rebuilt from the document itself, for one whose entry is not
    /// in the journal. Null for a kind that has no rule of its own or a document not found.
    /// </summary>
    private async Task<List<LedgerLine>?> BuildOriginalAsync(DocumentVoid v, AccountingAccountsDto a, CancellationToken ct)
    {
        if (v.Kind == VoidableDocument.SupplierPayment && await data.FindAsync<SupplierPayment>(v.DocumentId, ct) is { } p)
        {
            var supplier = await data.FindAsync<Supplier>(p.SupplierId, ct);
            return PostingRules.SupplierPayment(p.Method, p.Amount, supplier?.TaxId, supplier?.Name, p.Number, a);
        }
        // Manual debts carry no tax id, so null is passed. The side decides whether the debt is
        // posted as receivable.
        if (v.Kind == VoidableDocument.ManualDebt && await data.FindAsync<ManualDebt>(v.DocumentId, ct) is { } d)
            return PostingRules.ManualDebt(d.Side == ManualDebtSide.Receivable, d.Amount, null, d.PartyName, d.Number, a);
        if (v.Kind == VoidableDocument.CashReceipt && await data.FindAsync<CashReceipt>(v.DocumentId, ct) is { } r)
        {
            // The customer is only looked up when the receipt has one, so anonymous receipts post
            // with null document number and name.
            var customer = r.CustomerId is { } id ? await data.FindAsync<Domain.Customers.Customer>(id, ct) : null;
            return PostingRules.CustomerPayment(r.Method, r.Amount, customer?.DocumentNumber, customer?.Name, r.Number, a, r.Purpose, r.TargetNumber);
        }
        return null;
    }

    /// <summary>
    /// Movements that share a document get one key. A movement without a document is keyed by its
    /// own id.
    /// </summary>
    public static Guid StockKey(StockMovement m) => m.DocumentId ?? m.Id;

    /// <summary>
    /// For example, an inbound movement at 14:05 gets a voucher ending in 1405 after the date. Two
    /// movements of the same type in the same minute get the same voucher.
    /// </summary>
    private static string MovementVoucher(CashMovement m) =>
        $"{(m.Type == CashMovementType.In ? "Entrada" : "Salida")} de caja {m.OccurredUtc:yyyyMMddHHmm}";

    public async Task<DateOnly?> ClosedThroughAsync(CancellationToken ct = default) =>
        (await data.FirstOrDefaultAsync(data.Query<AccountingLock>(), ct))?.ClosedThrough;

    /// <summary>
    /// Saving is not done here, so the new or updated lock and its audit entry are only added to
    /// the store.
    /// </summary>
    public async Task CloseThroughAsync(Actor actor, DateOnly date, CancellationToken ct = default)
    {
        actor.Require("accounting.export");
        var current = await data.FirstOrDefaultAsync(data.Query<AccountingLock>(), ct);
        // The lock only moves forward. A date equal to or earlier than the current one returns
        // without changes or audit.
        if (current is null)
            data.Add(new AccountingLock(date, actor.UserId, clock.UtcNow));
        else if (date > current.ClosedThrough)
            current.Set(date, actor.UserId, clock.UtcNow);
        else
            return;
        audit.Add(new AuditEntry(clock.UtcNow, "accounting.closed", actor.UserId, null, actor.Terminal,
            $"Contabilidad cerrada hasta el {date:dd/MM/yyyy}", null));
    }

    public async Task<DateOnly?> ReopenAsync(Actor actor, DateOnly from, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        // Reopening needs an existing lock, and it checks a different permission than closing.
        var current = await data.FirstOrDefaultAsync(data.Query<AccountingLock>(), ct)
                      ?? throw AppException.Conflict("accounting.not_closed", "La contabilidad no tiene periodos cerrados.");
        // Reopening from a day after the closed date would not reopen anything, so it is refused.
        if (from > current.ClosedThrough)
            throw AppException.Conflict("accounting.not_closed",
                $"Está cerrada solo hasta el {current.ClosedThrough:dd/MM/yyyy}.");
        // Reopening from day 10 when closed through day 31 sets the lock to day 9, so day 10
        // onward can be posted again.
        current.Set(from.AddDays(-1), actor.UserId, clock.UtcNow);
        audit.Add(new AuditEntry(clock.UtcNow, "accounting.reopened", actor.UserId, null, actor.Terminal,
            $"Contabilidad reabierta desde el {from:dd/MM/yyyy}", null));
        // Unlike closing, this saves the lock and audit entry at once before returning the new
        // closed date.
        await uow.SaveChangesAsync(ct);
        return current.ClosedThrough;
    }

    /// <summary>
    /// Key is the value from StockKey, and BranchId stays null when none is known.
    /// </summary>
    private sealed record StockEntry(LedgerSource Source, Guid Key, DateTime OccurredUtc, string Voucher,
        string Description, List<LedgerLine> Lines, Guid UserId, Guid? BranchId);
}
