using Lanverex.Application.Abstractions;
using Lanverex.Domain.Integrations;

namespace Lanverex.Application.Integrations;

/// <summary>
/// The agent write contract (doc 19): a POST/PUT/DELETE carrying an X-Request-Id
/// runs once; a replay of the same key + body returns the recorded outcome and
/// does not re-write; the same key with a different body is rejected.
///
/// The record is written INSIDE the business write's own transaction, so a
/// rolled-back write leaves no record and a retry re-executes cleanly. Two
/// racing requests with one key and one body therefore produce exactly one
/// write &#8212; the loser sees the unique-index violation, re-reads, and takes
/// the replay path rather than a 500.
/// </summary>
public sealed class IdempotencyService
{
    private readonly IDataStore _data;
    private readonly IUnitOfWork _uow;
    private readonly ITransactionRunner _tx;
    private readonly IClock _clock;

    public IdempotencyService(IDataStore data, IUnitOfWork uow,
        ITransactionRunner tx, IClock clock)
    {
        _data = data;
        _uow = uow;
        _tx = tx;
        _clock = clock;
    }

    /// <summary>The 100-character contract limit on the key.</summary>
    public const int MaxKeyLength = 100;

    public async Task<IdempotencyRecord?> FindAsync(Guid integrationId, string key,
        CancellationToken ct = default)
    {
        // Records older than Lifetime count as absent, so their key runs again.
        var since = _clock.UtcNow - IdempotencyRecord.Lifetime;
        return await _data.FirstOrDefaultAsync(_data.Query<IdempotencyRecord>()
                .Where(r => r.IntegrationId == integrationId
                            && r.Key == key
                            && r.CreatedUtc >= since), ct);
    }

    /// <summary>
    /// Leftover records whose replay window has closed are pruned, but not on
    /// every write &#8212; that is an extra query on the agent hot path for a
    /// table that is trimmed by age and nothing else. One call in 200 does the
    /// delete; a housekeeping failure other than cancellation is swallowed so
    /// it never fails the write that was just recorded.
    /// </summary>
    private async Task CleanUpAsync(CancellationToken ct)
    {
        // Next(200) returns 0 to 199, so about one call in 200 goes on to prune.
        if (System.Random.Shared.Next(200) != 0) return;
        try
        {
            var limit = _clock.UtcNow - IdempotencyRecord.Lifetime;
            // Bounded: a stale backlog is drained across calls rather than in
            // one pause inside a request.
            var stale = await _data.ListAsync(_data.Query<IdempotencyRecord>()
                .Where(r => r.CreatedUtc < limit)
                .Take(500), ct);
            foreach (var expired in stale) _data.Remove(expired);
            await _uow.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Drops the pending removals so a failed cleanup does not ride along on the next save
            // in this unit of work.
            _uow.ForgetTracked();
        }
    }

    /// <summary>
    /// Run <paramref name="write"/> under the agent-write contract. The return
    /// value is the replayed record (null when this call actually executed the
    /// write) and the result of the write.
    ///
    /// <paramref name="write"/> performs the business save and returns the
    /// entity; <paramref name="respond"/> turns that entity into the persisted
    /// response document, so the adapter's own shape (bare entity versus
    /// envelope) is never re-derived.
    /// </summary>
    public async Task<(IdempotencyRecord? Replayed, T Result)> RunAsync<T>(
        Guid integrationId, string key, string requestHash,
        Func<Task<T>> write,
        Func<T, string> respond,
        CancellationToken ct = default)
    {
        try
        {
            return await _tx.RunAsync(async () =>
            {
                var existing = await FindAsync(integrationId, key, ct);
                if (existing is not null)
                    return (Replayed: existing, Result: default(T)!);

                // A record past its replay window still holds the unique key;
                // clear it before reserving the key afresh.
                var outdated = await _data.FirstOrDefaultAsync(_data.Query<IdempotencyRecord>()
                    .Where(r => r.IntegrationId == integrationId
                                && r.Key == key), ct);
                if (outdated is not null)
                {
                    _data.Remove(outdated);
                    // Saved on its own so the expired row is gone before a new row with the same
                    // key is inserted.
                    await _uow.SaveChangesAsync(ct);
                }

                // Status 0 and an empty body are placeholders until Complete fills in the outcome
                // below.
                var record = new IdempotencyRecord(
                    integrationId, key, requestHash, statusCode: 0,
                    response: "", nowUtc: _clock.UtcNow);
                _data.Add(record);
                // Flush the reservation first, THEN run the business write,
                // then fill in the outcome: EF orders inserts before updates,
                // so saving all three together would land the completion
                // update on a row that does not exist yet.
                await _uow.SaveChangesAsync(ct);

                var result = await write();

                // An exception from write or respond skips completion, and the transaction
                // discards the reservation with the business write.
                record.Complete(200, respond(result));
                await _uow.SaveChangesAsync(ct);
                return (Replayed: null, Result: result);
            }, ct);
        }
        catch (Exception ex) when (_tx.UniqueViolation(ex) is not null)
        {
            // Lost the reservation race: the row the other request wrote is the
            // answer, and our own tracked entities are now stale.
            _uow.ForgetTracked();
            var survivor = await FindAsync(integrationId, key, ct);
            if (survivor is not null) return (survivor, default!);
            // When no record inside the replay window turns up, the unique violation is rethrown
            // unchanged rather than reported as a replay.
            throw;
        }
        finally
        {
            // Runs after a replay, a fresh write or a failure alike, and outside the transaction,
            // so pruning never joins the business write's commit or rollback.
            await CleanUpAsync(ct);
        }
    }
}
