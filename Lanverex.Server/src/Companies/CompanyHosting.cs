using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Lanverex.Application;
using Lanverex.Contracts;
using Lanverex.Application.Abstractions;
using Lanverex.Infrastructure;
using Lanverex.Infrastructure.Backup;
using Lanverex.Infrastructure.Security;
using Lanverex.Server.Auth;
using Lanverex.Server.Hosting;
using Npgsql;

namespace Lanverex.Server.Companies;

/// <summary>How the main process was started: where it runs from and the address it listens on.</summary>
public sealed record CompanyHostInfo(string ContentRoot, string ListenHost, int MainPort, bool RunAsService);

/// <summary>Starts and stops the process of each company.</summary>
public interface ICompanyRunner
{
    void Start(CompanyRecord company);

    Task StopAsync(string code, CancellationToken ct);

    bool IsRunning(string code);

    Task StopAllAsync(CancellationToken ct);
}

/// <summary>
/// Each company runs as another process of this same server, with its own settings file
/// (<see cref="CompanyCatalog.SettingsFileOf"/>): its database, data folder and port.
/// </summary>
public sealed class CompanyProcessRunner(CompanyCatalog catalog, ILogger<CompanyProcessRunner> logger) : ICompanyRunner
{
    private readonly ConcurrentDictionary<string, Process> running = new();

    public void Start(CompanyRecord company)
    {
        if (IsRunning(company.Code))
        {
            return;
        }

        // The same program that runs the main one: the executable, or dotnet with the server's dll.
        var exe = Environment.ProcessPath!;
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
        if (Path.GetFileNameWithoutExtension(exe) == "dotnet")
        {
            info.ArgumentList.Add(typeof(Program).Assembly.Location);
        }

        info.ArgumentList.Add(ServerOptions.SettingsArg);
        info.ArgumentList.Add(catalog.SettingsFileOf(company.Code));
        info.ArgumentList.Add("--console");
        var process = Process.Start(info) ?? throw new InvalidOperationException("No se pudo iniciar la empresa " + company.Code);
        running[company.Code] = process;
        logger.LogInformation("Empresa {Code} iniciada en el puerto {Port} (proceso {Pid})", company.Code, company.Port, process.Id);
    }

    public bool IsRunning(string code) => running.TryGetValue(code, out var p) && !p.HasExited;

    public async Task StopAsync(string code, CancellationToken ct)
    {
        if (!running.TryRemove(code, out var process))
        {
            return;
        }

        // The company's own watcher sees it stopped in the catalog and ends by itself; past 15 s it is ended here.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            await process.WaitForExitAsync(wait.Token);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch (InvalidOperationException) { }
        }

        process.Dispose();
    }

    public async Task StopAllAsync(CancellationToken ct)
    {
        foreach (var (code, process) in running)
        {
            try { process.Kill(true); } catch (InvalidOperationException) { }
            await StopAsync(code, ct);
        }
    }
}

/// <summary>
/// In a company process: ends it once the main catalog marks the company stopped or removes it.
/// </summary>
public sealed class CompanyStopWatcher(IOptions<ServerOptions> server, IHostApplicationLifetime lifetime,
    ILogger<CompanyStopWatcher> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var file = server.Value.CompaniesFile;
        if (string.IsNullOrWhiteSpace(file))
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            var data = CompanyCatalog.Read(file);
            var me = data?.Companies.FirstOrDefault(c => c.Code == server.Value.Company);
            if (data is not null && me is not { Stopped: false })
            {
                logger.LogInformation("La empresa {Code} quedó detenida en la principal: este proceso termina.", server.Value.Company);
                lifetime.StopApplication();
                return;
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}

/// <summary>Creates, edits, starts and stops the companies of this installation (main process only).</summary>
public sealed class CompanyService(CompanyCatalog catalog, ICompanyRunner runner, CompanyHostInfo host,
    IConfiguration configuration, IOptions<ServerOptions> server, IOptions<LanverexOptions> options, IBackupLocation location,
    IServiceProvider services)
{
    /// <summary>
    /// Writes the settings a company's process starts with: the main database server with the
    /// company's own database, its data folder, its port, and where the catalog stands.
    /// </summary>
    public void RefreshSettings(CompanyRecord company)
    {
        var connection = new NpgsqlConnectionStringBuilder(
            ProtectedConnectionString.Unprotect(configuration.GetConnectionString("Lanverex")!)) { Database = company.Database };
        var settings = new Dictionary<string, object>
        {
            ["urls"] = $"http://{host.ListenHost}:{company.Port}",
            ["ConnectionStrings"] = new Dictionary<string, string> { ["Lanverex"] = connection.ConnectionString },
            ["Lanverex"] = new Dictionary<string, object>
            {
                ["DataDirectory"] = catalog.DataDirectoryOf(company.Code),
                ["Server"] = new Dictionary<string, object?>
                {
                    ["Company"] = company.Code,
                    ["CompaniesFile"] = catalog.File,
                    ["InstanceName"] = server.Value.InstanceName,
                },
            },
        };
        Directory.CreateDirectory(catalog.DataDirectoryOf(company.Code));
        File.WriteAllText(catalog.SettingsFileOf(company.Code), JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    private const string Main = "principal";

    /// <summary>The main company and the others, as the company switcher lists them.</summary>
    public IReadOnlyList<CompanyEntryDto> ListEntries()
    {
        var data = CompanyCatalog.Read(server.Value.CompaniesFile ?? catalog.File) ?? new CompanyCatalogData();
        var me = server.Value.Company;
        return
        [
            new CompanyEntryDto(Main, data.MainName ?? "Principal", data.MainPort == 0 ? host.MainPort : data.MainPort, true, me is null),
            .. data.Companies.Select(c => new CompanyEntryDto(c.Code, c.Name, c.Port, !c.Stopped, c.Code == me)),
        ];
    }

    public CompaniesOverviewDto Overview()
    {
        var data = catalog.Load();
        var reason = server.Value.IsCloud ? "La nube no aloja otras empresas."
            : server.Value.IsCompany ? "Las empresas se administran desde la principal." : null;
        return new CompaniesOverviewDto(
        [
            new CompanyAdminDto(Main, data.MainName ?? "Principal", MainDatabase, host.MainPort, true, true, false, data.ScalesOwner == Main, null, null),
            .. data.Companies.Select(c => ToDto(c, data)),
        ], reason is null, reason);
    }

    public async Task<CompanyAdminDto> CreateAsync(CreateCompanyRequest request, CancellationToken ct)
    {
        RequireManageable();
        var code = request.Code.Trim().ToLowerInvariant();
        if (!CompanyCatalog.IsValidCode(code))
            throw new AppException(AppErrorKind.Validation, "company.code", "El código va en minúsculas, números y guiones (hasta 20).");
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new AppException(AppErrorKind.Validation, "company.name", "La empresa necesita un nombre.");
        var data = catalog.Load();
        if (data.Companies.Any(c => c.Code == code))
            throw AppException.Conflict("company.exists", "Ya hay una empresa con ese código.");

        var database = "lanverex_" + code.Replace('-', '_');
        // The template must have no other sessions: this process's idle pooled ones are closed first.
        if (request.CopyCurrent) NpgsqlConnection.ClearAllPools();
        await using (var connection = new NpgsqlConnection(MainConnection.ConnectionString))
        {
            await connection.OpenAsync(ct);
            // The name comes from a validated code, never from free text; it cannot be a parameter.
            var template = request.CopyCurrent ? $" TEMPLATE \"{MainDatabase}\"" : "";
            await using var command = new NpgsqlCommand($"CREATE DATABASE \"{database}\"{template}", connection);
            try
            {
                await command.ExecuteNonQueryAsync(ct);
            }
            catch (PostgresException ex)
            {
                throw AppException.Conflict("company.database", "No se pudo crear la base de la empresa: " + ex.MessageText);
            }
        }

        var record = catalog.Update(d =>
        {
            var port = Math.Max(host.MainPort, d.Companies.Select(c => c.Port).DefaultIfEmpty(0).Max()) + 1;
            var created = new CompanyRecord { Code = code, Name = request.Name.Trim(), Database = database, Port = port, CreatedUtc = DateTime.UtcNow };
            d.MainPort = host.MainPort;
            d.Companies.Add(created);
            return created;
        });
        RefreshSettings(record);
        // A copy holds the main's encrypted columns and PIN lookups, made with the main's PIN lookup key: its new
        // secrets take that key and a JWT key of their own (its licence state stays its own).
        if (request.CopyCurrent)
            ServerSecrets.Import(catalog.DataDirectoryOf(code), new ServerSecrets { JwtSigningKey = RandomNumberGenerator.GetBytes(64),
                PinLookupKey = services.GetRequiredService<ServerSecrets>().PinLookupKey }.Export());
        runner.Start(record);
        return ToDto(record, catalog.Load());
    }

    public CompanyAdminDto Update(string code, UpdateCompanyRequest request)
    {
        RequireManageable();
        var record = catalog.Update(d =>
        {
            var c = Find(d, code);
            c.Name = request.Name.Trim();
            if (request.Scales) d.ScalesOwner = code;
            else if (d.ScalesOwner == code) d.ScalesOwner = Main;
            return c;
        });
        return ToDto(record, catalog.Load());
    }

    public CompanyAdminDto Start(string code)
    {
        RequireManageable();
        var record = catalog.Update(d => { var c = Find(d, code); c.Stopped = false; return c; });
        RefreshSettings(record);
        runner.Start(record);
        return ToDto(record, catalog.Load());
    }

    public async Task<CompanyAdminDto> StopAsync(string code, CancellationToken ct)
    {
        RequireManageable();
        var record = catalog.Update(d => { var c = Find(d, code); c.Stopped = true; return c; });
        await runner.StopAsync(code, ct);
        return ToDto(record, catalog.Load());
    }

    /// <summary>Deletes a company for good, its database and its folder; the code must be typed again to confirm.</summary>
    public async Task DeleteAsync(string code, string? confirm, CancellationToken ct)
    {
        RequireManageable();
        if (confirm != code)
            throw new AppException(AppErrorKind.Validation, "company.confirm", "Escriba el código de la empresa para confirmar.");
        var record = Find(catalog.Load(), code);
        catalog.Update(d => { Find(d, code).Stopped = true; return 0; });
        await runner.StopAsync(code, ct);
        // Its last backup (its database, keys and files) goes to «empresas-eliminadas» in the backup folder before the drop.
        var data = catalog.DataDirectoryOf(code);
        var own = Options.Create(new LanverexOptions { DataDirectory = data, Backup = options.Value.Backup });
        var backup = await ActivatorUtilities.CreateInstance<PgDumpBackupService>(services, own, ServerSecrets.LoadOrCreate(data),
            new DatabaseConnection(new NpgsqlConnectionStringBuilder(MainConnection.ConnectionString) { Database = record.Database }.ConnectionString))
            .RunAsync("empresa-eliminada", ct);
        if (!backup.Success)
            throw AppException.Conflict("company.backup", "No se pudo respaldar la empresa antes de eliminarla: " + backup.Error);
        var deleted = Directory.CreateDirectory(Path.Combine(location.PrimaryDirectory, "empresas-eliminadas")).FullName;
        File.Move(backup.FilePath!, Path.Combine(deleted, Path.GetFileName(backup.FilePath!)));
        await using (var connection = new NpgsqlConnection(MainConnection.ConnectionString))
        {
            await connection.OpenAsync(ct);
            await using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{record.Database}\" WITH (FORCE)", connection);
            await command.ExecuteNonQueryAsync(ct);
        }

        catalog.Update(d => d.Companies.RemoveAll(c => c.Code == code));
        if (Directory.Exists(catalog.FolderOf(code))) Directory.Delete(catalog.FolderOf(code), true);
    }

    private NpgsqlConnectionStringBuilder MainConnection =>
        new(ProtectedConnectionString.Unprotect(configuration.GetConnectionString("Lanverex")!));

    private string MainDatabase => MainConnection.Database ?? "";

    private void RequireManageable()
    {
        if (server.Value.IsCloud || server.Value.IsCompany)
            throw AppException.Conflict("company.not_here", "Las empresas se administran desde la principal de un servidor local.");
    }

    private static CompanyRecord Find(CompanyCatalogData data, string code) =>
        data.Companies.FirstOrDefault(c => c.Code == code) ?? throw AppException.NotFound("company.not_found", "La empresa no existe.");

    private CompanyAdminDto ToDto(CompanyRecord c, CompanyCatalogData data) =>
        new(c.Code, c.Name, c.Database, c.Port, false, runner.IsRunning(c.Code), c.Stopped, data.ScalesOwner == c.Code, null, c.CreatedUtc);
}

public static class CompanyEndpoints
{
    /// <summary>The companies of this installation: the switcher's list and their administration.</summary>
    public static IEndpointRouteBuilder MapCompanyApi(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("api/v1/empresas").RequireAuthorization();
        g.MapGet("", (CompanyService s) => s.ListEntries());
        var admin = g.MapGroup("admin").RequirePermission("settings.manage");
        admin.MapGet("", (CompanyService s) => s.Overview());
        admin.MapPost("", (CreateCompanyRequest r, CompanyService s, CancellationToken ct) => s.CreateAsync(r, ct));
        admin.MapPut("{code}", (string code, UpdateCompanyRequest r, CompanyService s) => s.Update(code, r));
        admin.MapPost("{code}/iniciar", (string code, CompanyService s) => s.Start(code));
        admin.MapPost("{code}/detener", (string code, CompanyService s, CancellationToken ct) => s.StopAsync(code, ct));
        admin.MapDelete("{code}", async (string code, string? confirmar, CompanyService s, CancellationToken ct) =>
        {
            await s.DeleteAsync(code, confirmar, ct);
            return Results.NoContent();
        });
        return app;
    }

    /// <summary>
    /// The host and port of the first address in <c>urls</c>; a wildcard host stays as given, a
    /// missing setting is Kestrel's own default (localhost:5000).
    /// </summary>
    public static (string Host, int Port) HostShape(string? urls)
    {
        var first = (urls ?? "http://localhost:5000").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? "http://localhost:5000";
        var uri = new Uri(first.Replace("://*", "://0.0.0.0").Replace("://+", "://0.0.0.0"));
        return (uri.Host, uri.Port);
    }
}
