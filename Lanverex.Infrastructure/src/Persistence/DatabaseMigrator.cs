using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Application.Setup;

namespace Lanverex.Infrastructure.Persistence;

/// <summary>Applies EF Core migrations at startup and seeds the system roles and reference data they don't already contain.</summary>
public static class DatabaseMigrator
{
    /// <summary>Migra la base al instalar; si falla y la base no tiene usuarios, la vuelve a crear.</summary>
    public static async Task PrepareForInstallAsync(IServiceProvider services, CancellationToken ct = default)
    {
        try { await MigrateAsync(services, ct); return; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // This is a fresh scope, because the one inside MigrateAsync was disposed when it
            // threw.
            using var scope = services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<LanverexDbContext>();
            // Con usuarios ya hay datos reales: el error no es de instalación vacía y no se borra nada.
            if (await HasUsersAsync(db, ct)) throw;
            scope.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(DatabaseMigrator))
                .LogWarning(ex, "La base quedó a medias de un intento anterior y no tiene usuarios; se vuelve a crear.");
            await db.Database.EnsureDeletedAsync(ct);
        }

        // The database is dropped only when it has no users, and this run rebuilds it from the
        // first migration.
        await MigrateAsync(services, ct);
    }

    private static async Task<bool> HasUsersAsync(LanverexDbContext db, CancellationToken ct)
    {
        var connection = db.Database.GetDbConnection();
        await connection.OpenAsync(ct);
        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT coalesce(to_regclass('lanverex.seguridad_usuario'), to_regclass('public.users'))::text";
            // When neither users table exists, the result is null and counts as no users, so the
            // half-built database gets dropped.
            if (await command.ExecuteScalarAsync(ct) is not string table) return false;
            command.CommandText = "SELECT COUNT(*) FROM " + table;
            var count = await command.ExecuteScalarAsync(ct);
            return Convert.ToInt64(count, System.Globalization.CultureInfo.InvariantCulture) > 0;
        }
        finally { await connection.CloseAsync(); }
    }

    // El historial pasó de public.__EFMigrationsHistory a lanverex.historial_migraciones. Sin mover la tabla,
    // en una base de versiones anteriores EF cree que no hay nada aplicado e intenta volver a
    // aplicar todas las migraciones desde la primera.
    internal static async Task<bool> MoveLegacyHistoryAsync(LanverexDbContext db, Func<Task> beforeMove, CancellationToken ct)
    {
        var connection = db.Database.GetDbConnection();
        // Only a connection opened here is closed, and a connection the caller already opened
        // stays open.
        var opened = connection.State != System.Data.ConnectionState.Open;
        if (opened) await connection.OpenAsync(ct);
        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = """
SELECT to_regclass('public."__EFMigrationsHistory"') IS NOT NULL
   AND to_regclass('lanverex.historial_migraciones') IS NULL
""";
            // This is true only while the old table exists and the new one does not, so a database
            // that was already moved is never moved again.
            if (await command.ExecuteScalarAsync(ct) is not true) return false;

            // El respaldo se toma antes de tocar el historial, mientras la base heredada aún está intacta.
            await beforeMove();
            command.CommandText = """
CREATE SCHEMA IF NOT EXISTS lanverex;
ALTER TABLE public."__EFMigrationsHistory" SET SCHEMA lanverex;
ALTER TABLE lanverex."__EFMigrationsHistory" RENAME TO historial_migraciones;
ALTER TABLE lanverex.historial_migraciones RENAME COLUMN migration_id TO migracion_id;
ALTER TABLE lanverex.historial_migraciones RENAME COLUMN product_version TO version_ef;
ALTER TABLE lanverex.historial_migraciones RENAME CONSTRAINT pk___ef_migrations_history TO pk_historial_migraciones;
""";
            await command.ExecuteNonQueryAsync(ct);
            return true;
        }
        finally { if (opened) await connection.CloseAsync(); }
    }

    public static async Task MigrateAsync(IServiceProvider services, CancellationToken ct = default)
    {
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<LanverexDbContext>();
        var logger = sp.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(DatabaseMigrator));

        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Construir el modelo lleva su tiempo: medirlo aparte.
        _ = db.Model;
        var modelMs = clock.ElapsedMilliseconds;

        var backedUp = false;
        async Task BackupAsync()
        {
            var result = await sp.GetRequiredService<IBackupService>().RunAsync("pre-migracion", ct);
            if (!result.Success)
                throw new InvalidOperationException("No se aplican migraciones sin respaldo previo: " + result.Error);
            backedUp = true;
        }

        // Existence is checked first because the legacy check needs a connection to a database
        // that exists.
        if (await db.Database.GetService<IRelationalDatabaseCreator>().ExistsAsync(ct) &&
            await MoveLegacyHistoryAsync(db, BackupAsync, ct))
            logger.LogInformation("Base de una versión anterior: el historial de migraciones pasó al esquema {Schema}.",
                "lanverex");

        var pending = (await db.Database.GetPendingMigrationsAsync(ct)).ToList();
        if (pending.Count > 0)
        {
            // A database that does not exist yet, or has no applied migrations, is a fresh install
            // with nothing to protect, so it gets no backup.
            var appliedCount = await db.Database.GetService<IRelationalDatabaseCreator>().ExistsAsync(ct)
                ? (await db.Database.GetAppliedMigrationsAsync(ct)).Count()
                : 0;
            // When the legacy history move already took the backup, it is not taken a second time.
            if (appliedCount > 0 && !backedUp) await BackupAsync();

            logger.LogInformation("Aplicando {Count} migraciones: {Migrations}", pending.Count, string.Join(", ", pending));
            await db.Database.MigrateAsync(ct);
        }

        var migrateMs = clock.ElapsedMilliseconds;

        // Los datos personales aún guardados en claro se cifran aquí.
        var encrypted = await EncryptedColumns.EncryptPlainValuesAsync(db, ct);
        var encryptMs = clock.ElapsedMilliseconds;
        if (encrypted > 0)
            logger.LogInformation("Se cifraron {Count} datos personales guardados antes sin cifrar.", encrypted);

        await sp.GetRequiredService<SetupService>().EnsureSystemRolesAsync(ct);
        await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync(ct);

        var rolesMs = clock.ElapsedMilliseconds;
        await sp.GetRequiredService<ReferenceData>().EnsureAsync(ct);

        // Publica el estado de cifrado que describe el modelo.
        var encryption = sp.GetService<DatabaseEncryptionState>();
        // The state service is optional and is set only when it is registered.
        if (encryption is not null) encryption.Current = EncryptedColumns.Describe(db.Model);

        // Phases are differences of running totals. For example, model at 300 and migrate at 1200
        // log migrations as 900 ms.
        logger.LogInformation("Base de datos lista en {Total} ms: modelo {Model} ms, migraciones {Migrate} ms, cifrado {Encrypt} ms, roles {Roles} ms, datos de fábrica {Reference} ms",
            clock.ElapsedMilliseconds, modelMs, migrateMs - modelMs, encryptMs - migrateMs, rolesMs - encryptMs,
            clock.ElapsedMilliseconds - rolesMs);
    }
}
