using System.Diagnostics;
using Microsoft.Extensions.Options;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Infrastructure.Persistence;
using Lanverex.Infrastructure.Security;
using Npgsql;
using Microsoft.Extensions.Logging;

namespace Lanverex.Infrastructure.Backup;

/// <summary>
/// Respaldo y restauración de la base con las herramientas estándar de PostgreSQL
/// (pg_dump / pg_restore), en formato <c>custom</c>: comprimido y restaurable parcialmente.
///
/// Cada respaldo lleva, dentro del mismo archivo cifrado, la base, las llaves del servidor
/// y los archivos subidos.
/// <a href="https://www.postgresql.org/docs/current/app-pgdump.html">pg_dump</a>.
/// </summary>
public sealed class PgDumpBackupService(
    DatabaseConnection connection,
    IOptions<LanverexOptions> options,
    IBackupLocation location,
    IBackupCipher cipher,
    ServerSecrets secrets,
    IClock clock,
    ILogger<PgDumpBackupService> logger,
    ITrainingMode training) : IBackupService
{
    public const string Extension = ".dump";
    public const string EncryptedExtension = ".dump.cifrado";
    private const int MaxErrorLength = 300;
    /// <summary>
    /// Static, so only one backup, restore or verification runs at a time across every instance of
    /// the service in the process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Cuánto vive la base de respaldo anterior antes de borrarse sola (una semana).</summary>
    public static readonly TimeSpan PreviousDatabaseKept = TimeSpan.FromDays(7);

    /// <summary>Respaldos, cifrados o no, de un directorio; si se indica, solo los de esa base.</summary>
    public static IEnumerable<FileInfo> Files(string dir, string? database = null)
    {
        var folder = new DirectoryInfo(dir);
        if (!folder.Exists)
        {
            return [];
        }
        var name = database is null ? "*" : database + "_*";
        return folder.GetFiles(name + Extension).Concat(folder.GetFiles(name + EncryptedExtension));
    }

    public async Task<BackupResultDto> RunAsync(string reason, CancellationToken ct = default)
    {
        var opt = options.Value;
        var primaryDir = location.PrimaryDirectory;
        var secondaryDir = location.SecondaryDirectory;

        await Gate.WaitAsync(ct);
        try
        {
            var bin = RequireBin();
            var csb = new NpgsqlConnectionStringBuilder(connection.ConnectionString);
            Directory.CreateDirectory(primaryDir);

            // Anything other than a letter or digit becomes '-', so the reason cannot add path
            // separators: "antes restaurar" gives "antes-restaurar". The yyyyMMdd_HHmmss stamp
            // makes name order chronological, which Prune relies on.
            var slug = new string(reason.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
            var file = Path.Combine(primaryDir, $"{csb.Database}_{clock.UtcNow:yyyyMMdd_HHmmss}Z_{slug}{EncryptedExtension}");
            var temp = file + ".partial";

            // Las llaves y los archivos viajan comprimidos y cifrados con la base: nada del
            // respaldo sale sin cifrar. Las llaves NO se guardan a parte: sin ellas, la base
            // restaurada no podría descifrar las credenciales que contiene.
            var filesZip = file + ".archivos.partial";
            try
            {
                // Pack reports whether it wrote anything. When it didn't, null is passed in place
                // of the files stream.
                var hasFiles = UploadedFiles.Pack(opt.ResolveDataDirectory(), filesZip);
                await using (var files = hasFiles ? File.OpenRead(filesZip) : null)
                await using (var output = File.Create(temp))
                {
                    await RunToolAsync(
                        bin,
                        "pg_dump",
                        csb,
                        ["--format=custom", "--compress=6", "--no-owner", "--no-privileges", "--dbname=" + csb.Database],
                        ct,
                        dump => cipher.EncryptAsync(LocalBackupFormat.WithKeys(secrets.Export(), dump, files), output, ct));
                }
                // The dump is written to a .partial file and renamed only at the end. A failed or
                // cancelled run never leaves a file that Files or Prune would take for a backup.
                File.Move(temp, file, overwrite: true);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
                if (File.Exists(filesZip)) File.Delete(filesZip);
            }
            BackupFileAcl.Restrict(file, logger);
            var size = new FileInfo(file).Length;

            // Lo que ya había en disco sin cifrar (respaldos de versiones anteriores) se cifra.
            await EncryptPreviousVersionsAsync(primaryDir, csb.Database, ct);
            Prune(primaryDir, csb.Database, opt.Backup.Retention);

            // A failed copy to the secondary folder is only logged; the backup in the primary
            // folder still counts as done.
            if (!string.IsNullOrWhiteSpace(secondaryDir))
            {
                try
                {
                    Directory.CreateDirectory(secondaryDir);
                    File.Copy(file, Path.Combine(secondaryDir, Path.GetFileName(file)), overwrite: true);
                    await EncryptPreviousVersionsAsync(secondaryDir, csb.Database, ct);
                    Prune(secondaryDir, csb.Database, opt.Backup.Retention);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "No se pudo copiar el respaldo al destino secundario {Dir}", secondaryDir);
                }
            }

            // Runs after every successful backup, so the previous database is dropped only once a
            // newer backup exists.
            await DropOldPreviousDatabaseAsync(csb.Database, ct);

            logger.LogInformation("Respaldo {Reason} completado: {File} ({Size} bytes)", reason, file, size);
            return new BackupResultDto(true, file, size, clock.UtcNow, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Falló el respaldo {Reason}", reason);
            return new BackupResultDto(false, null, 0, clock.UtcNow, ex.Message);
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task RestoreAsync(string backupFile, CancellationToken ct = default)
    {
        TrainingGuard.ThrowIfActive(training, "restaurar un respaldo");

        // Nunca se restaura sin antes respaldar lo que hay ahora mismo.
        var pre = await RunAsync("antes-restaurar", ct);
        if (!pre.Success)
        {
            throw new InvalidOperationException("No se pudo respaldar la base actual antes de restaurar: " + pre.Error);
        }

        var bin = RequireBin();
        var csb = new NpgsqlConnectionStringBuilder(connection.ConnectionString);
        var database = csb.Database!;
        var incoming = database + "_restaurando";
        var previous = database + "_anterior";
        var dataDir = options.Value.ResolveDataDirectory();
        var filesZip = Path.Combine(dataDir, "restaurando-archivos.zip");

        // Taken only after RunAsync has returned. RunAsync waits on the same static Gate, and
        // SemaphoreSlim is not reentrant, so waiting here first would block forever.
        await Gate.WaitAsync(ct);
        try
        {
            // El respaldo se restaura a una base temporal; la actual no se toca hasta que
            // todo haya salido bien. En cualquier fallo esa base temporal se borra.
            await AdminAsync(
                ["DROP DATABASE IF EXISTS " + Quote(incoming) + " WITH (FORCE)",
                 "CREATE DATABASE " + Quote(incoming) + " ENCODING 'UTF8'"],
                ct);

            // --single-transaction with --exit-on-error makes the restore all or nothing: the
            // first error rolls back everything in the temporary database.
            var (keys, hasFiles) = await RestoreFileAsync(bin, csb, backupFile,
                ["--no-owner", "--no-privileges", "--exit-on-error", "--single-transaction",
                 "--dbname=" + incoming],
                ct, filesZip);

            // Renaming a database fails while any other session is connected to it. Clearing this
            // process's pools and terminating the remaining backends frees it. The old previous
            // database is dropped first so its name is free for the rename.
            NpgsqlConnection.ClearAllPools();
            await AdminAsync(
                ["DROP DATABASE IF EXISTS " + Quote(previous) + " WITH (FORCE)",
                 "SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = '" + database.Replace("'", "''") + "' AND pid <> pg_backend_pid()",
                 "ALTER DATABASE " + Quote(database) + " RENAME TO " + Quote(previous),
                 "ALTER DATABASE " + Quote(incoming) + " RENAME TO " + Quote(database)],
                ct);

            // Written right after the swap. DropOldPreviousDatabaseAsync counts the week from this
            // instant.
            await File.WriteAllTextAsync(PreviousMarker, clock.UtcNow.ToString("O"), ct);

            if (keys is not null) ServerSecrets.Import(dataDir, keys);
            if (hasFiles) UploadedFiles.Restore(dataDir, filesZip);

            logger.LogWarning("Base {Database} restaurada desde {File}; la anterior quedó como {Previous}",
                database, Path.GetFileName(backupFile), previous);
        }
        catch
        {
            await TryDropAsync(incoming, ct);
            throw;
        }
        finally
        {
            if (File.Exists(filesZip)) File.Delete(filesZip);
            Gate.Release();
        }
    }

    /// <summary>
    /// Restaura el respaldo en una base aparte y la recorre sin tocar la actual: si abre y
    /// tiene gente, pantallas y registros, el respaldo sirve.
    /// </summary>
    public async Task<RestoreTestResult> VerifyAsync(string backupFile, CancellationToken ct = default)
    {
        var started = clock.UtcNow;
        var bin = RequireBin();
        var csb = new NpgsqlConnectionStringBuilder(connection.ConnectionString);
        var rehearsal = csb.Database + "_verificacion";
        var file = Path.GetFileName(backupFile);

        await Gate.WaitAsync(ct);
        try
        {
            await AdminAsync(
                ["DROP DATABASE IF EXISTS " + Quote(rehearsal) + " WITH (FORCE)",
                 "CREATE DATABASE " + Quote(rehearsal) + " ENCODING 'UTF8'"],
                ct);

            try
            {
                await RestoreFileAsync(bin, csb, backupFile,
                    ["--no-owner", "--no-privileges", "--exit-on-error", "--single-transaction", "--dbname=" + rehearsal],
                    ct);

                var counting = new NpgsqlConnectionStringBuilder(connection.ConnectionString) { Database = rehearsal, Pooling = false };
                await using var db = new NpgsqlConnection(counting.ConnectionString);
                await db.OpenAsync(ct);

                var tables = Convert.ToInt32(await ScalarAsync(db,
                    "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = '" + LanverexDbContext.Schema + "'", ct));
                var sales = await TryCountAsync(db, LanverexDbContext.Schema + ".sales", ct);
                var products = await TryCountAsync(db, LanverexDbContext.Schema + ".inventario_producto", ct);

                // TryCountAsync gives -1 for a missing table, which fails the test; empty tables
                // still restore.
                if (tables == 0 || sales < 0 || products < 0)
                {
                    return new RestoreTestResult(false, file, tables, sales, products, "", clock.UtcNow - started, "faltan tablas de Lanverex");
                }

                var lastMigration = await ScalarAsync(db,
                    "SELECT " + LanverexHistoryRepository.MigrationIdColumn + " FROM " + LanverexDbContext.Schema
                    + ".historial_migraciones ORDER BY 1 DESC LIMIT 1", ct) as string;
                if (string.IsNullOrWhiteSpace(lastMigration))
                {
                    return new RestoreTestResult(false, file, tables, sales, products, "", clock.UtcNow - started, "sin historial de migraciones");
                }

                return new RestoreTestResult(true, file, tables, sales, products, lastMigration, clock.UtcNow - started, null);
            }
            finally
            {
                // The connection declared in the try block is disposed at the end of that block,
                // before this drop runs.
                await TryDropAsync(rehearsal, ct);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Falló la verificación del respaldo {File}", backupFile);
            return new RestoreTestResult(false, file, 0, 0, 0, "", clock.UtcNow - started, Trim(ex.Message));
        }
        finally
        {
            Gate.Release();
        }
    }

    private string RequireBin() =>
        FindBin(options.Value.Backup.PostgresBinPath)
        ?? throw new FileNotFoundException("No se encontró pg_dump.exe. Configure Lanverex:Backup:PostgresBinPath.");

    /// <summary>Restaura un respaldo con pg_restore; si está cifrado, lo descifra directo a la
    /// entrada de pg_restore, sin dejarlo en disco.</summary>
    /// <returns>Las llaves del servidor que traía el respaldo y si traía archivos;
    /// <c>(null, false)</c> si el respaldo no estaba cifrado.</returns>
    private async Task<(string? Keys, bool HasFiles)> RestoreFileAsync(
        string bin, NpgsqlConnectionStringBuilder csb, string backupFile, string[] args,
        CancellationToken ct, string? filesZip = null)
    {
        // An encrypted backup is decrypted straight into pg_restore's stdin. A plain one is passed
        // by path, since without a path pg_restore reads stdin.
        if (await cipher.IsEncryptedAsync(backupFile, ct))
        {
            string? keys = null;
            var hasFiles = false;
            await RunToolAsync(bin, "pg_restore", csb, args, ct,
                writeInput: async input =>
                {
                    await using var files = filesZip is null ? null : File.Create(filesZip);
                    var splitter = LocalBackupFormat.SplitKeys(input, files);
                    await cipher.DecryptAsync(backupFile, splitter, ct);
                    keys = splitter.Keys;
                    // With no filesZip, as in VerifyAsync, the uploaded files are read past and
                    // discarded, and HasFiles stays false.
                    hasFiles = splitter.HasFiles && files is not null;
                });
            return (keys, hasFiles);
        }
        await RunToolAsync(bin, "pg_restore", csb, [.. args, backupFile], ct);
        return (null, false);
    }

    /// <summary>
    /// Ejecuta una herramienta de PostgreSQL (pg_dump / pg_restore): contraseña por variable
    /// de entorno, la salida estándar a <paramref name="readOutput"/> (si no, se lee completa)
    /// y la entrada estándar desde <paramref name="writeInput"/>.
    /// </summary>
    private static async Task RunToolAsync(string bin, string tool, NpgsqlConnectionStringBuilder csb,
        IEnumerable<string> args, CancellationToken ct,
        Func<Stream, Task>? readOutput = null, Func<Stream, Task>? writeInput = null)
    {
        // ArgumentList entrecomilla cada argumento (y sus rutas) según las reglas de
        // CreateProcess: concatenar con espacios rompería las rutas que tienen espacios.
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(bin, OperatingSystem.IsWindows() ? tool + ".exe" : tool),
            RedirectStandardInput = writeInput != null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        startInfo.ArgumentList.Add("--host=" + csb.Host);
        startInfo.ArgumentList.Add($"--port={csb.Port}");
        startInfo.ArgumentList.Add("--username=" + csb.Username);
        // With --no-password and PGPASSWORD set, a missing or wrong password makes the tool fail
        // instead of waiting on a prompt nobody can answer.
        startInfo.ArgumentList.Add("--no-password");
        foreach (var a in args) startInfo.ArgumentList.Add(a);
        startInfo.Environment["PGPASSWORD"] = csb.Password ?? string.Empty;
        // The value is in seconds: the tool gives up connecting after 15.
        startInfo.Environment["PGCONNECT_TIMEOUT"] = "15";

        // Si la herramienta cierra su entrada antes de tiempo, la escritura falla: el código de
        // salida explica el motivo y, si aun así salió bien, la rotura no se pierde en silencio.
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("No se pudo iniciar " + tool + ".");
        // stderr is drained from the start, and stdout is read while stdin is being written. If
        // either pipe buffer filled up unread, the tool would stop and both sides would wait on
        // each other.
        var stderrTask = process.StandardError.ReadToEndAsync(ct);
        IOException? brokenInput = null;
        try
        {
            var stdoutTask = readOutput is null ? process.StandardOutput.ReadToEndAsync(ct) : readOutput(process.StandardOutput.BaseStream);
            if (writeInput is not null)
            {
                try { await writeInput(process.StandardInput.BaseStream); }
                catch (IOException ex) { brokenInput = ex; }
                finally { try { process.StandardInput.Close(); } catch (IOException) { } }
            }
            await stdoutTask;
            await process.WaitForExitAsync(ct);
        }
        catch
        {
            // On any failure or cancellation the tool is killed, so it does not keep running
            // against the database or the output file.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }

        var stderr = await stderrTask;
        // The exit code is checked before the broken-input error, so the tool's own message is
        // reported when both happen.
        if (process.ExitCode != 0) throw new InvalidOperationException($"{tool} terminó con código {process.ExitCode}: {stderr.Trim()}");
        if (brokenInput is not null) throw brokenInput;
    }

    /// <summary>Cifra lo que haya en el directorio y nunca se cifró: respaldos de versiones anteriores.</summary>
    private async Task EncryptPreviousVersionsAsync(string dir, string database, CancellationToken ct)
    {
        foreach (var plain in new DirectoryInfo(dir).GetFiles($"{database}_*{Extension}"))
        {
            // EncryptedExtension minus Extension is ".cifrado", so "x.dump" becomes
            // "x.dump.cifrado" and keeps its timestamped name.
            var target = plain.FullName + EncryptedExtension[Extension.Length..];
            var temp = target + ".partial";
            try
            {
                await using (var input = plain.OpenRead())
                await using (var output = File.Create(temp))
                    await cipher.EncryptAsync(LocalBackupFormat.WithKeys(secrets.Export(), input, null), output, ct);

                File.Move(temp, target, overwrite: true);
                // The plain file is deleted only after the encrypted one is in place, and its
                // write time is carried over.
                File.SetLastWriteTimeUtc(target, plain.LastWriteTimeUtc);
                plain.Delete();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Un respaldo que no se puede cifrar no se borra: es lo que se tiene.
                logger.LogWarning("No se pudo cifrar el respaldo anterior {File}: {Error}", plain.Name, ex.Message);
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Archivo con la fecha en que una restauración dejó la base anterior. Si falta, la semana
    /// se cuenta desde que se nota su ausencia.
    /// </summary>
    private string PreviousMarker => Path.Combine(options.Value.ResolveDataDirectory(), "base-anterior.txt");

    /// <summary>
    /// Borra la base anterior a la última restauración cuando lleva retenida más de
    /// <see cref="PreviousDatabaseKept"/>.
    /// </summary>
    private async Task DropOldPreviousDatabaseAsync(string database, CancellationToken ct)
    {
        var previous = database + "_anterior";
        try
        {
            // Connects to "postgres" because a database cannot be dropped from a session connected
            // to it. Without pooling, the session ends when disposed.
            var admin = new NpgsqlConnectionStringBuilder(connection.ConnectionString) { Database = "postgres", Pooling = false };
            await using var db = new NpgsqlConnection(admin.ConnectionString);
            await db.OpenAsync(ct);

            await using var exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", db);
            exists.Parameters.AddWithValue("name", previous);
            if (await exists.ExecuteScalarAsync(ct) is null)
            {
                if (File.Exists(PreviousMarker)) File.Delete(PreviousMarker);
                return;
            }

            // A missing or unparsable marker is rewritten with the current time, which restarts
            // the week.
            if (!File.Exists(PreviousMarker)
                || !DateTime.TryParse(await File.ReadAllTextAsync(PreviousMarker, ct), null,
                       System.Globalization.DateTimeStyles.RoundtripKind, out var restoredUtc))
            {
                await File.WriteAllTextAsync(PreviousMarker, clock.UtcNow.ToString("O"), ct);
                return;
            }

            // Restored at day 0: a backup at 6 days 23 hours keeps it, and the first one from day
            // 7 on drops it.
            if (clock.UtcNow - restoredUtc < PreviousDatabaseKept) return;

            await ScalarAsync(db, "DROP DATABASE IF EXISTS " + Quote(previous) + " WITH (FORCE)", ct);
            File.Delete(PreviousMarker);
            logger.LogInformation("Se borró la base {Previous} de la restauración del {Date:yyyy-MM-dd}", previous, restoredUtc);
        }
        catch (Exception ex) when (ex is NpgsqlException or IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("No se pudo revisar la base {Previous}: {Error}", previous, ex.Message);
        }
    }

    /// <summary>Opera contra la base de mantenimiento <c>postgres</c>: crear, renombrar y
    /// borrar bases.</summary>
    private async Task AdminAsync(IEnumerable<string> statements, CancellationToken ct)
    {
        var connectionString = new NpgsqlConnectionStringBuilder(connection.ConnectionString) { Database = "postgres", Pooling = false };
        await using var db = new NpgsqlConnection(connectionString.ConnectionString);
        await db.OpenAsync(ct);
        foreach (var statement in statements) await ScalarAsync(db, statement, ct);
    }

    private async Task TryDropAsync(string database, CancellationToken ct)
    {
        try
        {
            await AdminAsync(["DROP DATABASE IF EXISTS " + Quote(database) + " WITH (FORCE)"], ct);
        }
        catch (NpgsqlException ex)
        {
            logger.LogWarning("No se pudo borrar la base temporal {Database}: {Error}", database, ex.Message);
        }
    }

    // Solo para SQL interno (nombres de bases y tablas), nunca con datos del usuario.
    private static async Task<object?> ScalarAsync(NpgsqlConnection db, string sql, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(sql, db);
        return await cmd.ExecuteScalarAsync(ct);
    }

    private static async Task<long> TryCountAsync(NpgsqlConnection db, string table, CancellationToken ct)
    {
        try
        {
            return Convert.ToInt64(await ScalarAsync(db, "SELECT COUNT(*) FROM " + table, ct));
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UndefinedTable)
        {
            return -1; // la tabla no existe: el archivo no es un respaldo de Lanverex
        }
    }

    /// <summary>
    /// Inner double quotes are doubled: my"db becomes "my""db".
    /// </summary>
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    private static void Prune(string dir, string database, int keep)
    {
        // A retention of zero or less keeps every file.
        if (keep <= 0) return;
        // Newest first by name, keeping the first keep files. With keep = 3 and five files, the
        // two oldest are deleted. Plain and encrypted files are counted together.
        foreach (var old in Files(dir, database).OrderByDescending(f => f.Name).Skip(keep)) old.Delete();
    }

    /// <summary>
    /// Localiza pg_dump: 1) la ruta configurada; 2) la carpeta de la instalación
    /// (<c>ProgramData\Lanverex\pgsql</c>) y la carpeta <c>pgsql</c> junto al programa;
    /// 3) las instalaciones de PostgreSQL en Program Files, la mayor versión primero; 4) el PATH.
    /// </summary>
    public static string? FindBin(string? configured)
    {
        var exe = OperatingSystem.IsWindows() ? "pg_dump.exe" : "pg_dump";
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(configured)) candidates.Add(configured!);

        if (OperatingSystem.IsWindows())
        {
            candidates.Add(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanverex", "pgsql", "bin"));
            candidates.Add(Path.Combine(AppContext.BaseDirectory, "pgsql", "bin"));

            var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PostgreSQL");
            if (Directory.Exists(programs))
            {
                candidates.AddRange(new DirectoryInfo(programs).GetDirectories()
                    .OrderByDescending(d => int.TryParse(d.Name.Split('.')[0], out var v) ? v : 0)
                    .Select(d => Path.Combine(d.FullName, "bin")));
            }
        }

        candidates.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));

        // Returns the directory that holds pg_dump, not the executable's path; RunToolAsync builds
        // the tool names from it.
        return candidates.FirstOrDefault(dir => File.Exists(Path.Combine(dir, exe)));
    }

    /// <summary>
    /// Messages are trimmed, then cut to MaxErrorLength, 300 characters.
    /// </summary>
    internal static string Trim(string text) => text.Trim() is { Length: > MaxErrorLength } t ? t[..MaxErrorLength] : text.Trim();
}
