using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Infrastructure.Persistence;

namespace Lanverex.Infrastructure.Backup;

/// <summary>
/// El modo capacitación aparta la base real con el sufijo _real_capacitacion y crea, con el nombre de siempre, una
/// copia de ella. Salir no copia nada: repone la apartada tal como quedó y borra la copia de capacitación, así que lo
/// que se haya hecho durante la capacitación se pierde.
///
/// El marcador vive en la carpeta de datos y no en la base, porque la base cambia al entrar y al salir de la
/// capacitación.
/// </summary>
public sealed class TrainingDatabase(
    DatabaseConnection connection, IOptions<LanverexOptions> options,
    ILogger<TrainingDatabase> logger, IServiceProvider services)
    : ITrainingMode
{
    /// <summary>
    /// Static so every instance shares one gate, and a start and an end never run at the same time
    /// in this process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private string MarkerFile => Path.Combine(options.Value.ResolveDataDirectory(), "capacitacion.json");
    /// <summary>
    /// The other names derive from this one: "pos" gives "pos_real_capacitacion" and
    /// "pos_capacitacion_terminada".
    /// </summary>
    private string Database => new NpgsqlConnectionStringBuilder(connection.ConnectionString).Database!;
    private string RealDatabase => Database + "_real_capacitacion";
    private string FinishedDatabase => Database + "_capacitacion_terminada";

    public bool IsActive => Current is not null;

    private TrainingState? _state;
    /// <summary>
    /// The marker is read once; after that, the cached state follows what StartAsync and EndAsync
    /// write.
    /// </summary>
    private bool _loaded;

    public TrainingState? Current
    {
        get
        {
            if (_loaded)
            {
                return _state;
            }

            try
            {
                _state = File.Exists(MarkerFile)
                    ? JsonSerializer.Deserialize<TrainingState>(File.ReadAllText(MarkerFile))
                    : null;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // Si el marcador no se puede leer, asumir que no hay capacitación dejaría la base real apartada sin
                // manera de volver a ella
                logger.LogError(ex, "No se pudo leer {File}; se asume que la capacitación sigue activa", MarkerFile);
                // EndAsync then gets this placeholder state back.
                _state = new TrainingState(DateTime.UtcNow, Guid.Empty, "—", new Dictionary<string, long>());
            }

            _loaded = true;
            return _state;
        }
    }

    public async Task StartAsync(TrainingState state,
        CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct);
        try
        {
            if (IsActive)
            {
                throw AppException.Conflict("training.already", "La capacitación ya está activa.");
            }

            // The set-aside database may hold the only real data, and renaming over it would fail
            // anyway.
            if (await ExistsAsync(RealDatabase, ct))
            {
                throw AppException.Conflict("training.leftover",
                    "Quedó una base apartada de una capacitación anterior (" + RealDatabase + "). Llame a soporte antes " +
                    "de empezar otra: puede tener datos reales.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(MarkerFile)!);
            // The marker is written before any rename, so if the process stops partway, training
            // still reads as active and EndAsync can look for the set-aside database.
            await File.WriteAllTextAsync(MarkerFile, JsonSerializer.Serialize(state), ct);
            _state = state;
            _loaded = true;

            try
            {
                // Pooled idle connections would keep the database open. Refusing new connections
                // before terminating the current ones lets the rename go through.
                NpgsqlConnection.ClearAllPools();
                try
                {
                    await AdminAsync(ct,
                        "ALTER DATABASE " + Q(Database) + " ALLOW_CONNECTIONS false",
                        Terminate(Database),
                        "ALTER DATABASE " + Q(Database) + " RENAME TO " + Q(RealDatabase));
                }
                catch
                {
                    // The rename is the last statement, so on failure the database still has its
                    // name and only needs to accept connections again.
                    await AdminAsync(CancellationToken.None,
                        "ALTER DATABASE " + Q(Database) + " ALLOW_CONNECTIONS true");
                    throw;
                }

                try
                {
                    // The template must have no sessions; the set-aside database still refuses
                    // connections, so none can appear.
                    await AdminAsync(ct, "CREATE DATABASE " + Q(Database) + " TEMPLATE " + Q(RealDatabase));
                }
                catch
                {
                    // Not cancellable, so a cancelled request cannot leave the real database under
                    // the set-aside name.
                    await AdminAsync(CancellationToken.None,
                        "ALTER DATABASE " + Q(RealDatabase) + " RENAME TO " + Q(Database),
                        "ALTER DATABASE " + Q(Database) + " ALLOW_CONNECTIONS true");
                    throw;
                }
            }
            catch
            {
                // Any failure clears the marker and the cached state, so IsActive is false again.
                File.Delete(MarkerFile);
                _state = null;
                _loaded = true;
                throw;
            }

            logger.LogWarning("Modo capacitación iniciado por {User}: la base real quedó como {Real}",
                state.StartedBy, RealDatabase);
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<TrainingState> EndAsync(CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct);
        try
        {
            var state = Current ?? throw AppException.Conflict("training.inactive", "No hay una capacitación activa.");

            if (!await ExistsAsync(RealDatabase, ct))
            {
                // La apartada no está, pero el marcador sí: se quita el marcador sin cambiar de base.
                logger.LogWarning("No existe {Real}; se quita la marca de capacitación sin cambiar de base", RealDatabase);
                File.Delete(MarkerFile);
                _state = null;
                _loaded = true;
                return state;
            }

            NpgsqlConnection.ClearAllPools();
            // Order matters. A leftover copy from an earlier end is dropped so the rename target
            // is free. The training copy gets out of the name before the real database takes it
            // back. Connections reopen last because the real database has refused them since the
            // start.
            // If the start stopped before the training copy existed, there is no copy to move.
            if (await ExistsAsync(Database, ct))
            {
                await AdminAsync(ct,
                    "DROP DATABASE IF EXISTS " + Q(FinishedDatabase) + " WITH (FORCE)",
                    "ALTER DATABASE " + Q(Database) + " ALLOW_CONNECTIONS false",
                    Terminate(Database),
                    "ALTER DATABASE " + Q(Database) + " RENAME TO " + Q(FinishedDatabase));
            }

            await AdminAsync(ct,
                "ALTER DATABASE " + Q(RealDatabase) + " RENAME TO " + Q(Database),
                "ALTER DATABASE " + Q(Database) + " ALLOW_CONNECTIONS true");

            // Only after the renames succeed; if they fail, training stays active and the end can
            // be retried.
            File.Delete(MarkerFile);
            _state = null;
            _loaded = true;

            try
            {
                // Best effort. The real database is already back, so a failure here is only
                // logged.
                await AdminAsync(ct, "DROP DATABASE IF EXISTS " + Q(FinishedDatabase) + " WITH (FORCE)");
            }
            catch (NpgsqlException e)
            {
                logger.LogWarning(e, "No se pudo borrar la copia de capacitación {Copy}", FinishedDatabase);
            }

            logger.LogWarning("Modo capacitación terminado; volvió la base real {Database}", Database);

            // Migrations run against the database the application now uses.
            await DatabaseMigrator.MigrateAsync(services, ct);
            return state;
        }
        finally
        {
            Gate.Release();
        }
    }

    // Cierra las demás conexiones abiertas a la base, salvo la propia.
    private static string Terminate(string database) =>
        "SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = '" +
        database.Replace("'", "''") + "' AND pid <> pg_backend_pid()";

    /// <summary>
    /// Si existe la base en el servidor.
    /// </summary>
    private async Task<bool> ExistsAsync(string database, CancellationToken ct)
    {
        await using var db = await OpenAdminAsync(ct);
        await using var cmd = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @n", db);
        cmd.Parameters.AddWithValue("n", database);
        // No row gives null.
        return await cmd.ExecuteScalarAsync(ct) is not null;
    }

    /// <summary>
    /// Ejecuta las sentencias en orden, una por una. DROP, ALTER y CREATE DATABASE no pueden ir en una transacción.
    /// </summary>
    private async Task AdminAsync(CancellationToken ct, params string[] statements)
    {
        await using var db = await OpenAdminAsync(ct);
        foreach (var sql in statements)
        {
            await using var cmd = new NpgsqlCommand(sql, db);
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    private async Task<NpgsqlConnection> OpenAdminAsync(CancellationToken ct)
    {
        // Conexión a la base postgres, fuera del pool, para poder renombrar o borrar la de trabajo
        var builder = new NpgsqlConnectionStringBuilder(connection.ConnectionString)
        {
            Database = "postgres",
            Pooling = false
        };

        var db = new NpgsqlConnection(builder.ConnectionString);
        await db.OpenAsync(ct);
        return db;
    }

    /// <summary>
    /// Embedded quotes are doubled: a"b becomes "a""b".
    /// </summary>
    private static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
