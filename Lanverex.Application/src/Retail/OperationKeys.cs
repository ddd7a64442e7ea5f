using Lanverex.Application.Abstractions;
using Lanverex.Domain.Common;

namespace Lanverex.Application.Retail;

/// <summary>
/// Runs a sale-creating write exactly once per client key. The record is saved
/// before the work runs, so a retry replays the original document instead of
/// writing a second one.
/// </summary>
public sealed class OperationKeys(
    IDataStore data, IUnitOfWork uow, ITransactionRunner tx, IClock clock)
{
    private readonly IDataStore _data = data;
    private readonly IUnitOfWork _uow = uow;
    private readonly ITransactionRunner _tx = tx;
    private readonly IClock _clock = clock;

    public async Task<T> RunOnceAsync<T>(
        Guid? key, OperationKind kind, Actor actor,
        Func<Task<T>> work, Func<T, Guid?> documentOf,
        CancellationToken ct, Func<Guid, Task<T>>? reload = null)
    {
        // With no key or an empty Guid there is no deduplication, and every call runs the work and
        // writes.
        if (key is not { } k || k == Guid.Empty) return await work();

        try
        {
            var (replayed, value) = await _tx.RunAsync(async () =>
            {
                var found = await FindAsync(k, ct);
                if (found is not null) return (true, await ReplayAsync(found, kind, reload, ct));

                var record = new OperationRecord(k, kind, actor.UserId, _clock.UtcNow);
                _data.Add(record);
                // The record is saved before the work runs. A concurrent request with the same key
                // then fails on its insert and lands in the catch below, instead of running the
                // work too.
                await _uow.SaveChangesAsync(ct);

                var created = await work();
                // The document id and the serialized result are both kept. Replay prefers
                // reloading by id and falls back to this JSON.
                record.Complete(documentOf(created),
                    System.Text.Json.JsonSerializer.Serialize(created, Json));
                await _uow.SaveChangesAsync(ct);
                return (false, created);
            }, ct);
            return value;
        }
        catch (Exception ex) when (_tx.UniqueViolation(ex) is not null && ex is not OperationCanceledException)
        {
            // The key was taken between our read and our insert — the other
            // request owns it; replay the finished document it produced.
            _uow.ForgetTracked();
            // The record is read fresh after the failed insert. If it is absent, the conflicting
            // write never committed, so the original exception is rethrown.
            var found = await FindAsync(k, ct);
            if (found is null) throw;
            return await ReplayAsync(found, kind, reload, ct);
        }
    }

    public async Task<OperationRecord?> FindAsync(Guid key, CancellationToken ct) =>
        await _data.FirstOrDefaultAsync(_data.Query<OperationRecord>().Where(r => r.Key == key), ct);

    /// <summary>
    /// Reserves the key for a service that completes its own business step first
    /// (ABRIR, REPRINT) — the record and that step share its transaction, so a
    /// lost key can only ever mean a step that never happened. Returns null when
    /// the key already exists: the caller replays the original outcome.
    /// </summary>
    internal async Task<OperationRecord?> ReserveAsync(
        Guid key, OperationKind kind, Guid? userId, CancellationToken ct)
    {
        // The record is only added here and never saved, so it commits or rolls back with the
        // caller's own step.
        if (await FindAsync(key, ct) is not null) return null;
        var record = new OperationRecord(key, kind, userId, _clock.UtcNow);
        _data.Add(record);
        return record;
    }

    internal static string Serialize<T>(T value) =>
        System.Text.Json.JsonSerializer.Serialize(value, Json);

    private static async Task<T> ReplayAsync<T>(
        OperationRecord found, OperationKind kind, Func<Guid, Task<T>>? reload, CancellationToken ct)
    {
        // A key reused for a different kind is rejected, never replayed.
        if (found.Kind != kind)
            throw AppException.Conflict("operation.key_reused",
                "Esa llave de operación ya se usó para otro documento. Vuelva a intentarlo.");

        ct.ThrowIfCancellationRequested();
        // A reload by document id wins over the stored JSON, so the replay shows the document's
        // current state.
        if (reload is not null && found.DocumentId is { } id) return await reload(id);
        if (found.Response is { } stored
            && System.Text.Json.JsonSerializer.Deserialize<T>(stored, Json) is { } value)
            return value;
        // No document id and no usable response means the first run has not completed.
        throw AppException.Conflict("operation.in_progress",
            "Esa operación ya se registró. Actualice la pantalla para verla.");
    }

    /// <summary>
    /// The same options serialize and deserialize, so stored responses round-trip with Web
    /// (camelCase) naming.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);
}
