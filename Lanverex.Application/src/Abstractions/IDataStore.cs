using Lanverex.Domain.Common;

namespace Lanverex.Application.Abstractions;

/// <summary>Abstraction over IQueryable so the application layer stays provider-agnostic.</summary>
public interface IDataStore
{
    /// <summary>
    /// ReadOnly, ReadOnlySplit and FindAsync fall back to this by default, so a provider that
    /// overrides none of them keeps change-tracking on every read.
    /// </summary>
    IQueryable<T> Query<T>() where T : class;

    /// <summary>
    /// This interface has no save member, so Add only stages the entity. Read FindAsync's note
    /// before adding an entity that already has an Id.
    /// </summary>
    void Add<T>(T entity) where T : class;
    void Remove<T>(T entity) where T : class;

    /// <summary>
    /// These take queries built from Query, ReadOnly or ReadOnlySplit, so the provider runs the
    /// async materialization and the application layer stays free of provider calls.
    /// </summary>
    Task<List<T>> ListAsync<T>(IQueryable<T> query, CancellationToken ct = default);
    Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> query, CancellationToken ct = default);
    Task<int> CountAsync<T>(IQueryable<T> query, CancellationToken ct = default);
    Task<bool> AnyAsync<T>(IQueryable<T> query, CancellationToken ct = default);

    /// <summary>Temporarily disables change-tracking for reports over large datasets.</summary>
    IQueryable<T> ReadOnly<T>() where T : class => Query<T>();

    /// <summary>ReadOnly on a separate and parallel connection. Reports over the big tables (Sales, SaleItems, Moves):
    /// each Task.WhenAll branch gets its own table snapshot and its own executor — the queries don't queue on one lock.
    /// Use only where the reads are independent; the method's own results must not come back before StartTransaction.</summary>
    IQueryable<T> ReadOnlySplit<T>() where T : class => ReadOnly<T>();

    /// <summary>Finds by Id reading straight from DB (tracked wins — fresher). Works for any Entity;
    /// RowVersion included. Don't add rows that already have Id (e.g. re-raising a Voided sale) — EF inserts Id=Guid.Empty.</summary>
    Task<T?> FindAsync<T>(Guid id, CancellationToken ct = default) where T : Entity =>
        FirstOrDefaultAsync(Query<T>().Where(x => x.Id == id), ct);

    /// <summary>True if this exact instance is already tracked by the current context.</summary>
    bool IsTracked(object entity) => false;

    /// <summary>Text from a KEY table entity (ProductKey-derived), e.g. Product.Barcode.
    /// Lets full-text MATCH run on B-tree instead of forcing a scan of TEXT rows.</summary>
    Task<string?> SearchKeyAsync(string text, CancellationToken ct = default) => Task.FromResult<string?>(null);

    /// <summary>Acquires a row lock if the provider supports it (postgre/SQL Server) — use inside a
    /// transaction when reading a value you'll write back (e.g. Account.Balance). SQLite does nothing: its
    /// write lock already serializes writers.</summary>
    Task LockAsync<T>(T entity, CancellationToken ct = default) where T : class;

    /// <summary>The same, but without materializing the row in the context — for INSERT … ON CONFLICT.</summary>
    Task LockIdAsync<T>(Guid id, CancellationToken ct = default, bool shared = false) where T : class;
}
