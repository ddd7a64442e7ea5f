using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Lanverex.Application.Accounting;

namespace Lanverex.Infrastructure.Persistence;

/// <summary>Guids staged for post-save ledger posting.</summary>
internal sealed class PendingStockDocuments
{
    /// <summary>
    /// Both interceptors must get the same instance, or staged keys never reach the commit.
    /// </summary>
    public HashSet<Guid> Keys { get; } = new();
}

/// <summary>
/// Posts deferred stock documents to the general ledger just before the
/// enclosing transaction commits. <see cref="LedgerSaveInterceptor"/> stages a
/// stock write's guid here instead of posting inline when the write shares a
/// transaction: the CMV must be posted AFTER the write. Posting the document
/// once the save has run closes the gap, and a rollback discards the staged
/// keys untouched.
/// </summary>
internal sealed class LedgerCommitInterceptor : DbTransactionInterceptor
{
    private readonly IServiceProvider _services;
    private readonly PendingStockDocuments _pending;

    public LedgerCommitInterceptor(
        IServiceProvider services, PendingStockDocuments pending)
    {
        _services = services;
        _pending = pending;
    }

    public override async ValueTask<InterceptionResult> TransactionCommittingAsync(
        DbTransaction transaction, TransactionEventData eventData,
        InterceptionResult result, CancellationToken cancellationToken = default)
    {
        // With no context or nothing staged, the commit goes ahead unchanged.
        if (_pending.Keys.Count > 0 && eventData.Context is { } context)
        {
            // The set is copied and cleared before posting. The nested SaveChangesAsync re-enters
            // the save interceptor while the transaction is still current, and it starts from an
            // empty set.
            var keys = _pending.Keys.ToList();
            _pending.Keys.Clear();

            var ledger = _services.GetRequiredService<LedgerService>();
            var batch = await ledger.StockBatchAsync(keys, cancellationToken);
            if (!batch.IsEmpty)
            {
                await ledger.PostAsync(batch, cancellationToken);
                // This save runs before the base commit, so the posted entries commit with the
                // transaction. If it throws, the exception escapes before the base commit call.
                await context.SaveChangesAsync(cancellationToken);
            }
        }

        return await base.TransactionCommittingAsync(transaction, eventData,
            result, cancellationToken);
    }

    public override InterceptionResult TransactionCommitting(DbTransaction transaction,
        TransactionEventData eventData, InterceptionResult result)
    {
        // The synchronous commit posts staged keys the same way before the transaction commits.
        return TransactionCommittingAsync(transaction, eventData, result)
            .AsTask().GetAwaiter().GetResult();
    }

    public override Task TransactionRolledBackAsync(DbTransaction transaction,
        TransactionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        // Both the async and the sync rollback paths clear the set, so keys from a rolled-back
        // transaction never post at a later commit.
        _pending.Keys.Clear();
        return base.TransactionRolledBackAsync(transaction, eventData, cancellationToken);
    }

    public override void TransactionRolledBack(DbTransaction transaction,
        TransactionEndEventData eventData)
    {
        _pending.Keys.Clear();
        base.TransactionRolledBack(transaction, eventData);
    }
}
