using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Lanverex.Application.Accounting;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Sales;

namespace Lanverex.Infrastructure.Persistence;

/// <summary>
/// At save time, collects the sales, purchases, returns, closed sessions,
/// receipts and supplier payments about to be written, and posts their
/// journal entries as part of the same save. If the ledger cannot be
/// written, the save throws.
/// </summary>
internal sealed class LedgerSaveInterceptor : SaveChangesInterceptor
{
    private readonly IServiceProvider _services;
    private readonly PendingStockDocuments _pending;

    public LedgerSaveInterceptor(IServiceProvider services, PendingStockDocuments pending)
    {
        _services = services;
        _pending = pending;
    }

    // The synchronous save posts through the same path as the asynchronous one.
    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData, InterceptionResult<int> result) =>
        SavingChangesAsync(eventData, result).AsTask().GetAwaiter().GetResult();

    public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        var context = eventData.Context;
        // Without a context there is no tracker to read, so the save passes through and nothing is
        // posted.
        if (context is null) return await base.SavingChangesAsync(eventData, result, cancellationToken);

        // Pick up property edits explicitly so the void checks below are
        // not blind to them.
        context.ChangeTracker.DetectChanges();

        // One reading of the tracker serves every check below.
        var entries = context.ChangeTracker.Entries().ToList();

        // Only an Open-to-Closed transition counts, read from the original Status. A session
        // edited while already closed is not posted again.
        var closedSessions = entries
            .Where(e => e.State == EntityState.Modified
                         && e.Entity is CashSession
                         && ((CashSession)e.Entity).Status == CashSessionStatus.Closed
                         && e.Property("Status").OriginalValue is CashSessionStatus s
                         && s == CashSessionStatus.Open)
            .Select(e => (CashSession)e.Entity)
            .ToList();

        // Movements whose type is not in StockTypes are neither staged nor posted here.
        var pendingStock = Added<StockMovement>(entries)
            .Where(m => LedgerService.StockTypes.Contains(m.Type))
            .ToList();

        // When the writes share the database transaction, the stock entries
        // are not posted here: the CMV must be read AFTER the save. A
        // stock-keyed call deferred to transaction commit computes it after
        // the save, so no movement is ever read unsourced. Writes outside a
        // transaction keep the inline posting.
        if (context.Database.CurrentTransaction is not null)
        {
            // Keys go into a set, so the same key staged by several saves in one transaction is
            // posted once at commit.
            foreach (var m in pendingStock)
                _pending.Keys.Add(LedgerService.StockKey(m));
            // Emptying the list keeps these movements out of the inline batch, so they are posted
            // only at commit and never twice.
            pendingStock = [];
        }

        // Each Modified predicate needs the original value to match exactly. A payroll run going
        // from Approved to Voided counts, but one going from any other status to Voided does not. A
        // sale whose original CustomerId is not a Guid is not treated as reassigned.
        var batch = new LedgerBatch
        {
            Sales = Added<Sale>(entries),
            Purchases = Added<PurchaseEntry>(entries),
            Returns = Added<PurchaseReturn>(entries),
            Corrections = Added<PurchaseCorrection>(entries),
            ClosedSessions = closedSessions,
            Receipts = Added<CashReceipt>(entries),
            SupplierPayments = Added<SupplierPayment>(entries),
            ManualDebts = Added<ManualDebt>(entries),
            CashMovements = Added<CashMovement>(entries),
            CashMovementVoids = Added<CashMovementVoid>(entries),
            DocumentVoids = Added<DocumentVoid>(entries),
            CancelledLayaways = Modified<Layaway>(entries, "Status",
                (before, now) => before is LayawayStatus s
                                 && s == LayawayStatus.Open
                                 && now.Status == LayawayStatus.Cancelled),
            GiftCardMovements = Added<GiftCardMovement>(entries),
            // Cards that went from active to inactive.
            DeactivatedCards = Modified<GiftCard>(entries, "IsActive",
                (before, now) => before is true && now.IsActive is false),
            StockMovements = pendingStock,
            Adjustments = Added<InventoryAdjustment>(entries),
            Vouchers = Added<InventoryVoucher>(entries),
            Productions = Added<ProductionBatch>(entries),
            PayrollRuns = Added<PayrollRun>(entries),
            // Only real voids: an approved run that is now voided.
            VoidedPayrollRuns = Modified<PayrollRun>(entries, "Status",
                (before, now) => before is PayrollRunStatus s
                                 && s == PayrollRunStatus.Approved
                                 && now.Status == PayrollRunStatus.Voided),
            PayrollPayments = Added<PayrollPayment>(entries),
            VoidedPayrollPayments = Modified<PayrollPayment>(entries, "VoidedUtc",
                (before, now) => before is null && now.VoidedUtc is not null),
            Advances = Added<Advance>(entries),
            AdvanceApplications = Added<AdvanceApplication>(entries),
            // A sale moved to another customer.
            ReassignedSales = Modified<Sale>(entries, "CustomerId",
                (before, now) => before is Guid b && b != now.CustomerId),
            LoyaltyMovements = Added<LoyaltyMovement>(entries),
            TreasuryDocuments = Added<TreasuryDocument>(entries),
            VoidedTreasuryDocuments = Modified<TreasuryDocument>(entries, "VoidedUtc",
                (before, now) => before is null && now.VoidedUtc is not null),
        };

        // An empty batch skips resolving the poster altogether.
        if (!batch.IsEmpty)
        {
            // A failure in posting propagates before the base call, so the entity save never runs.
            var ledger = _services.GetRequiredService<ILedgerPoster>();
            await ledger.PostAsync(batch, cancellationToken);
        }

        // Posting comes before the base call so the ledger writes go out in this same save.
        return await base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    /// <summary>
    /// The check uses an `is` test, so entities of derived types are collected as well.
    /// </summary>
    private static List<T> Added<T>(List<EntityEntry> entries) where T : class =>
        entries.Where(e => e.State == EntityState.Added && e.Entity is T)
               .Select(e => (T)e.Entity).ToList();

    // Read before SaveChanges so the original value is still available.
    // Modified entries the condition rejects are left out.
    private static List<T> Modified<T>(
        List<EntityEntry> entries,
        string property,
        Func<object?, T, bool> when) where T : class =>
        entries.Where(e => e.State == EntityState.Modified
                        && e.Entity is T t
                        && when(e.Property(property).OriginalValue, t))
               .Select(e => (T)e.Entity).ToList();
}
