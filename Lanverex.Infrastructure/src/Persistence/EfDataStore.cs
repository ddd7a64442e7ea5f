using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;

namespace Lanverex.Infrastructure.Persistence;

/// <summary>
/// Implements data access, transactions and document numbering over one DbContext, so every method
/// shares its change tracker and current transaction.
/// </summary>
internal sealed class EfDataStore(LanverexDbContext db) : IDataStore, ITransactionRunner, INumberAllocator
{
    /// <summary>
    /// El cobro pudo aplicarse, pero la base caída no confirmó el guardado; repetirlo
    /// a ciegas podría cobrarse dos veces.
    /// </summary>
    public const string CommitUnknownCode = "db.commit_unknown";

    public IQueryable<T> Query<T>() where T : class => db.Set<T>();

    public IQueryable<T> ReadOnly<T>() where T : class => db.Set<T>().AsNoTracking();

    /// <summary>Con varias colecciones anidadas, el consulta combinado multiplica las filas y con ellas la memoria; la consulta dividida consulta cada una.</summary>
    public IQueryable<T> ReadOnlySplit<T>() where T : class => db.Set<T>().AsNoTracking().AsSplitQuery();

    public async Task<T?> FindAsync<T>(Guid id, CancellationToken ct = default) where T : Domain.Common.Entity
    {
        var tracked = await db.Set<T>().FindAsync([id], ct);
        // An Added entity is not in the database yet, and a Modified one holds unsaved edits, so
        // both are returned as they stand. Any other state falls through to a database query.
        if (tracked is not null && db.Entry(tracked).State is EntityState.Added or EntityState.Modified)
        {
            return tracked;
        }

        return await db.Set<T>().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public bool IsTracked(object entity) => db.Entry(entity).State != EntityState.Detached;

    public void Add<T>(T entity) where T : class => db.Set<T>().Add(entity);

    public void Remove<T>(T entity) where T : class => db.Set<T>().Remove(entity);

    public Task<List<T>> ListAsync<T>(IQueryable<T> query, CancellationToken ct = default) => query.ToListAsync(ct);

    public Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> query, CancellationToken ct = default) => query.FirstOrDefaultAsync(ct);

    public Task<int> CountAsync<T>(IQueryable<T> query, CancellationToken ct = default) => query.CountAsync(ct);

    public Task<bool> AnyAsync<T>(IQueryable<T> query, CancellationToken ct = default) => query.AnyAsync(ct);

    /// <summary>Clave de búsqueda normalizada por la base; null si no equivale al texto o no es ASCII imprimible.</summary>
    public async Task<string?> SearchKeyAsync(string text, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // The interpolated text goes to the database as a parameter, not spliced into the SQL.
        var row = (await db.Database.SqlQuery<SearchKeyRow>(
            $"SELECT lanverex.texto_busqueda({text}) AS \"Key\", {text} = lanverex.texto_busqueda({text}) COLLATE lanverex.es_ci_ai AS \"Same\"")
            .ToListAsync(ct)).Single();
        // A key is kept only when the database says it equals the text under the es_ci_ai
        // collation, it is non-empty, and every character is in 32..126. Anything else returns
        // null.
        var key = row is { Same: true, Key.Length: > 0 } && row.Key.All(c => c is >= (char)32 and <= (char)126) ? row.Key : null;
        return key;
    }

    /// <summary>Ejecuta el trabajo dentro de una transacción, con la estrategia de reintentos de la base.</summary>
    public async Task<T> RunAsync<T>(Func<Task<T>> work, CancellationToken ct = default)
    {
        // Ya hay una transacción abierta (un servicio que llama a otro): va dentro de ella,
        // sin reintentar ni decidir el desenlace a medias.
        if (db.Database.CurrentTransaction is not null)
        {
            return await work();
        }

        var strategy = db.Database.CreateExecutionStrategy();
        // The closure captures this counter, so the first run skips the clear and every retry
        // performs it.
        var attempt = 0;
        return await strategy.ExecuteAsync(async () =>
        {
            // En un reintento se descarta lo que el intento anterior dejó en el contexto.
            if (attempt++ > 0)
            {
                db.ChangeTracker.Clear();
            }

            await using var transaction = await db.Database.BeginTransactionAsync(ct);
            T result;
            try
            {
                result = await work();
            }
            catch
            {
                // Lo aplicado en el contexto no se revierte solo; limpiarlo evita que un
                // reintento repita la inserción y choque contra su propio intento fallido.
                db.ChangeTracker.Clear();
                throw;
            }

            try
            {
                // Once work() has succeeded, any commit failure except cancellation becomes a
                // conflict with CommitUnknownCode. This is because the row may or may not have
                // been written.
                await transaction.CommitAsync(ct);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                db.ChangeTracker.Clear();
                throw AppException.Conflict(
                    CommitUnknownCode,
                    "Se perdió la conexión con la base de datos al guardar y no se sabe si quedó registrado. Revíselo antes de repetirlo. (" + exception.GetType().Name + ")");
            }

            return result;
        });
    }

    public string? UniqueViolation(Exception exception) => DatabaseErrors.UniqueConstraint(exception);

    /// <summary>Bloquea la fila de la entidad con SELECT ... FOR UPDATE sobre su tabla.</summary>
    public async Task LockAsync<T>(T entity, CancellationToken ct = default) where T : class
    {
        var entry = db.Entry(entity);
        var key = entry.Metadata.FindPrimaryKey()?.Properties.SingleOrDefault()
            ?? throw new InvalidOperationException($"{typeof(T).Name} no tiene una llave simple.");
        // Table and column names come from the model and are quoted. The key value is sent as
        // parameter {0}. Composite or missing keys are rejected above.
        var sql = $"SELECT 1 FROM \"{entry.Metadata.GetSchema()}\".\"{entry.Metadata.GetTableName()}\" WHERE \"{key.GetColumnName()}\" = {{0}} FOR UPDATE";
        await db.Database.ExecuteSqlRawAsync(sql, [entry.Property(key.Name).CurrentValue!], ct);

        // El bloqueo espera a que otra sesión termine antes de dar la fila. La entidad que
        // quedó en el contexto es una foto de antes de esa espera, así que se vuelve a leer
        // justo después de tenerla bloqueada y todo lo que siga trabaja con lo vigente.
        await entry.ReloadAsync(ct);
    }

    /// <summary>Entra por su llave aunque no la tenga cargada en memoria.</summary>
    public async Task LockIdAsync<T>(Guid id, CancellationToken ct = default, bool shared = false) where T : class
    {
        var entityType = db.Model.FindEntityType(typeof(T))
            ?? throw new InvalidOperationException($"{typeof(T).Name} no es una entidad.");
        var key = entityType.FindPrimaryKey()?.Properties.SingleOrDefault()
            ?? throw new InvalidOperationException($"{typeof(T).Name} no tiene una llave simple.");
        // FOR SHARE lets other readers take the same lock but blocks updates to the row. FOR
        // UPDATE blocks both.
        var sql = $"SELECT 1 FROM \"{entityType.GetSchema()}\".\"{entityType.GetTableName()}\" WHERE \"{key.GetColumnName()}\" = {{0}} FOR {(shared ? "SHARE" : "UPDATE")}";
        await db.Database.ExecuteSqlRawAsync(sql, [id], ct);

        // Lo leído antes del bloqueo puede haber quedado viejo; solo se recarga lo que ya
        // está en el contexto.
        var entry = db.ChangeTracker.Entries<T>().FirstOrDefault(e => Equals(e.Property(key.Name).CurrentValue, id));
        if (entry is not null)
        {
            await entry.ReloadAsync(ct);
        }
    }

    /// <summary>Próximo número; exige una transacción para que dos ventas no reciban el mismo.</summary>
    public async Task<string> NextAsync(SeriesKind kind, CancellationToken ct = default)
    {
        var (series, first) = await TakeAsync(kind, 1, ct);
        return series.Format(first);
    }

    /// <summary>Toma el próximo número del contador propio de la sucursal; si la sucursal no tiene
    /// prefijo propio, usa la serie compartida.</summary>
    public async Task<string> NextForBranchAsync(SeriesKind kind, Guid branchId, CancellationToken ct = default)
    {
        // Only sales and credits have per-branch counters. Other kinds always use the shared
        // series.
        if (kind is not (SeriesKind.Sale or SeriesKind.Credit))
        {
            return await NextAsync(kind, ct);
        }

        if (db.Database.CurrentTransaction is null)
        {
            throw new InvalidOperationException("La numeración debe pedirse dentro de una transacción.");
        }

        // The UPDATE returns the value from before the increment. For example, with prefix "V" and
        // next number 42, it returns "V42" and stores 43.
        var taken = kind == SeriesKind.Sale
            ? await db.Database.SqlQuery<string>(
                $"UPDATE lanverex.empresa_sucursal SET venta_siguiente_numero = venta_siguiente_numero + 1 WHERE id = {branchId} AND venta_prefijo IS NOT NULL RETURNING venta_prefijo || (venta_siguiente_numero - 1) AS \"Value\"")
                .ToListAsync(ct)
            : await db.Database.SqlQuery<string>(
                $"UPDATE lanverex.empresa_sucursal SET devolucion_siguiente_numero = devolucion_siguiente_numero + 1 WHERE id = {branchId} AND devolucion_prefijo IS NOT NULL RETURNING devolucion_prefijo || (devolucion_siguiente_numero - 1) AS \"Value\"")
                .ToListAsync(ct);
        // No row comes back when the branch does not exist or its prefix is null. In that case the
        // shared series is used.
        return taken.Count == 1 ? taken[0] : await NextAsync(kind, ct);
    }

    public async Task<(string Prefix, long First)> ReserveBlockAsync(SeriesKind kind, int count, CancellationToken ct = default)
    {
        // A count of zero or less would reserve nothing or move the counter backwards.
        if (count < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        var (series, firstNumber) = await TakeAsync(kind, count, ct);
        return (series.Prefix, firstNumber);
    }

    /// <summary>Toma un bloque entero de números en un solo UPDATE. RETURNING toma la fila bloqueada,
    /// nunca la fotografía leída antes del UPDATE.</summary>
    private async Task<(DocumentSeries Series, long First)> TakeAsync(SeriesKind kind, int count, CancellationToken ct)
    {
        if (db.Database.CurrentTransaction is null)
        {
            throw new InvalidOperationException("La numeración debe pedirse dentro de una transacción.");
        }

        // This read supplies only the prefix and format. The number itself comes from the locked
        // row in RETURNING.
        var series = await db.Set<DocumentSeries>().AsNoTracking().FirstOrDefaultAsync(s => s.Kind == kind, ct)
            ?? throw new InvalidOperationException($"No existe la serie {kind}.");

        // This returns the first number of the block. For example, if next is 100 and count is 5,
        // it stores 105, returns 100, and the block is 100..104.
        var taken = await db.Database.SqlQuery<long>(
            $"UPDATE lanverex.facturacion_serie SET siguiente_numero = siguiente_numero + {count} WHERE tipo = {(int)kind} RETURNING siguiente_numero - {count} AS \"Value\"")
            .ToListAsync(ct);
        // Zero rows means no series row matches this kind's integer value.
        if (taken.Count != 1)
        {
            throw new InvalidOperationException($"No se pudo numerar la serie {kind}.");
        }

        return (series, taken[0]);
    }

    private sealed class SearchKeyRow
    {
        public string? Key { get; set; }
        public bool? Same { get; set; }
    }
}

public sealed class DatabaseEncryptionState
{
    public Contracts.DatabaseEncryptionDto? Current { get; set; }
}
