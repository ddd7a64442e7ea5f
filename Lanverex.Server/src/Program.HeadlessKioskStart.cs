/*
 * Runs the headless server as a Windows service or console process. Main reads the bootstrap file
 * for listen URLs and the API key, registers JSON, rate-limit, compression and auth options along
 * with the admin, ERP, hardware, identity and lazy data-access services, then builds the host.
 * Data access does not contact PostgreSQL at startup, so the ApplicationStarted callback logs
 * whether the effective program pool is connected yet. The UDP server and the ERP registration
 * worker are singletons that the host also runs in the background. Requests pass rate limiting,
 * compression, static files, authentication and authorization before reaching the health, admin,
 * archive, ERP-config, program-data and controller routes.
 */
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Lanverex.Application.Retail;
using Lanverex.Application.Admin.Environment;
using Lanverex.Application.Admin.Hardware;
using Lanverex.Application.Admin.Integrations.Erp;
using Lanverex.Application.Admin;
using Lanverex.Application.Auth;
using Lanverex.Application.Drivers;
using Lanverex.Application.Driveway;
using Lanverex.Application.Erp.Dte;
using Lanverex.Hardware;
using Lanverex.Hardware.RawPrinting;
using Lanverex.Contracts;
using Lanverex.Infrastructure.Database;
using Lanverex.Infrastructure.Data;
using Lanverex.Infrastructure.Identity;
using Lanverex.Infrastructure.Messaging;
using Lanverex.Server.Auth;
using Lanverex.Server.Endpoints;

namespace Lanverex.Server;

/// <summary>
/// Lanverex Server — sucesor headless del kiosk-service: API .NET 10 que corre como
/// servicio Windows, con PostgreSQL y RabbitMQ.
/// </summary>
public partial class Program
{
    /// <summary>
    /// Order matters here: all services and options must be registered before Build, the startup
    /// callback must be registered before Run, and middleware is added in the order requests pass
    /// through it. Run blocks until the service stops.
    /// </summary>
    public static async Task Main(string[] args)
    {
        // Permanent defensive switch for possible .NET JIT/PGO regressions in driverless
        // hardware enumeration. It only enables per-instance stringification.
        AppDomain.CurrentDomain.SetData("DriverlessIppEnumerator:EnableIppIdentificationDiagnostics", true);

        Console.Title = "Lanverex Server";
        // This handler only writes to the console; e.IsTerminating shows whether the runtime will
        // end the process after it returns.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Console.WriteLine($"[appdomain-exc] fatal={e.IsTerminating}\n{e.ExceptionObject}");

        // Lifetime hosting (Microsoft.Extensions.Hosting.WindowsServices). UseWindowsService
        // resuelve el lifetime según el arranque: SCM (servicio Windows) o consola.
        var builder = WebApplication.CreateBuilder(args);
        builder.Host.UseWindowsService(options => options.ServiceName = "Lanverex Server");

        // Configuración de arranque: editar el archivo de bootstrap + reiniciar el servicio.
        var bootstrap = BootstrapConfig.Load();
        // Si la configuración trae una URL completa, el scheme ya está dado: respetarlo
        // en vez de doblarlo.
        var definedUrls = bootstrap.ListenUrl is { Length: > 0 } listenUrl
            ? listenUrl.Contains("://", StringComparison.Ordinal) ? new[] { listenUrl } : [$"http://{listenUrl}"]
            : new[] { "http://127.0.0.1:58472" };
        builder.WebHost.UseUrls(definedUrls);
        ApiConfiguration.ConfigureBuilder(builder, definedUrls, BootstrapConfig.VaultUserSecretsId());

        // Inserted at index 0, so the source-generated LanverexJsonContext is asked first for type
        // metadata; types it does not cover fall through to the resolvers already in the chain.
        builder.Services.ConfigureHttpJsonOptions(options =>
            options.SerializerOptions.TypeInfoResolverChain.Insert(0, LanverexJsonContext.Default));

        // Filtros que reemplazan al middleware GraphQL para los bodies gzip + JWT.
        builder.Services.AddEndpointFilter<AuthClaimsEndpointFilter>();
        builder.Services.AddEndpointFilter<GzipRequestEndpointFilter>();

        // Rate limiting: 120 req/min por IP de borde y un budget aparte
        // de 1.000/min para el generador de carga interno.
        builder.Services.AddRateLimiter(opts =>
        {
            // The partition key is the remote IP, or the literal "unknown" when none is available,
            // so every connection without an address shares one bucket.
            static string AddressOf(HttpContext context) =>
                context.Connection.RemoteIpAddress?.ToString() ?? "unknown";

            opts.AddPolicy("gunlevel-default", context => RateLimitPartition.GetFixedWindowLimiter(
                AddressOf(context),
                _ => new FixedWindowRateLimiterOptions
                {
                    Window = TimeSpan.FromMinutes(1),
                    PermitLimit = 120
                }));
            opts.AddPolicy("gunlevel-loadgen", context => RateLimitPartition.GetFixedWindowLimiter(
                AddressOf(context),
                _ => new FixedWindowRateLimiterOptions
                {
                    Window = TimeSpan.FromMinutes(1),
                    PermitLimit = 1000
                }));
            // 429 replaces the limiter's default 503 for rejected requests.
            opts.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
        });

        // Compresión gzip de respuestas servidor→estación, salvo los streams de logs.
        builder.Services.AddResponseCompression(options =>
        {
            options.EnableForHttps = true;
            // Only gzip is registered, so clients that accept only Brotli get uncompressed
            // responses.
            options.Providers.Add<GzipCompressionProvider>();
            // Logs stream across one long-lived response. Buffering the whole file let
            // gzip expose its encoded length, but the operator then waited for EOF
            // before reading the first line.
            options.ExcludedMimeTypes = ["text/event-stream", NdjsonHttp.MediaType];
        });

        // Auth estructurado (JWT + API key).
        builder.Services.Configure<JwtOptions>(builder.Configuration.GetSection("Jwt"));
        // The API key is copied from the bootstrap file loaded once in Main, while JWT and Monitor
        // options bind from configuration sections.
        builder.Services.Configure<ApiKeyOptions>(options => options.ApiKey = bootstrap.ApiKey);
        // The same bootstrap instance is shared with every service that injects BootstrapConfig.
        builder.Services.AddSingleton(bootstrap);
        builder.Services.Configure<MonitorOptions>(builder.Configuration.GetSection("Monitor"));
        builder.Services.AddSingleton<JwtTokenService>();
        // The factory runs on first resolution, not at startup. It starts DataAccessStartedAsync
        // on the thread pool without awaiting and returns the snapshot at once, so callers may
        // read permissions before that work has finished.
        builder.Services.AddSingleton<IPermissionsReader>(sp =>
        {
            // Permissions toleran db vacía o servidor caído: la app arranca con lo justo
            // y degrada por puntos.
            var storeProvider = sp.GetRequiredService<IProgramStoreProviderAsync>();
            var snapshot = new GuardedPermissionsService(storeProvider, sp.GetRequiredService<ILogger<GuardedPermissionsService>>());
            _ = Task.Run(() => snapshot.DataAccessStartedAsync()); // fire-and-forget
            return snapshot;
        });
        // One HardwareLeaseManager instance serves every request for the life of the process.
        builder.Services.AddSingleton<IHardwareLeaseManager, HardwareLeaseManager>();
        // Scoped services get one instance per request and are disposed with it. They may depend
        // on singletons, but singletons must not capture them.
        builder.Services.AddScoped<StoryService>();
        builder.Services.AddScoped<DrivewayService>();
        builder.Services.AddScoped<AdminService>();
        builder.Services.AddScoped<WorkstationInventoryService>();
        builder.Services.AddScoped<WorkstationLineAdminService>();
        builder.Services.AddScoped<WorkstationLineTunnelInventoryService>();
        builder.Services.AddScoped<WorkstationEnvironmentRuntimeCandidateBuilder>();
        builder.Services.AddScoped<LanverexHealthService>();
        builder.Services.AddScoped<LanverexHealthIncidentService>();
        builder.Services.AddScoped<WorkstationEnvironmentService>();
        builder.Services.AddScoped<WorkstationEnvironmentChangeValidator>();
        builder.Services.AddScoped<WorkstationHardwareRuntimeCandidateBuilder>();
        builder.Services.AddScoped<WorkstationHardwareRuntimeCandidateSaver>();
        builder.Services.AddScoped<WorkstationHardwareService>();
        builder.Services.AddScoped<WorkstationHardwareChangeValidator>();
        builder.Services.AddScoped<WorkstationHardwareRuntimeApplySink>();
        builder.Services.AddScoped<SystemVersionService>();
        builder.Services.AddScoped<AuthService>();
        builder.Services.AddSingleton<IErpRegistrationService, ErpRegistrationService>();
        builder.Services.AddSingleton<IErpRuntimeBootstrapService, ErpRuntimeBootstrapService>();
        builder.Services.AddSingleton<IErpRuntimeCandidateBuilder, ErpRuntimeCandidateBuilder>();
        builder.Services.AddSingleton<IErpRuntimeCandidateSaver, ErpRuntimeCandidateSaver>();
        builder.Services.AddSingleton<IErpSecretProtector, ErpSecretProtector>();
        // This explicit factory supplies the four dependencies. IErpRuntimeApplySink resolves to
        // NoOpErpRuntimeApplySink, registered further down; that works because resolution happens
        // on first use, after all registrations.
        builder.Services.AddSingleton<IErpConfigurationValidator>(
            static services => new ErpConfigurationValidator(
                services.GetRequiredService<ILicensingCapabilityService>(),
                services.GetRequiredService<IErpSecretProtector>(),
                services.GetRequiredService<IErpRuntimeCandidateSaver>(),
                services.GetRequiredService<IErpRuntimeApplySink>()));
        builder.Services.AddSingleton<IErpApiKeyCatalog, ErpApiKeyCatalog>();
        builder.Services.AddSingleton<IErpDteOutboxReader, ErpDteOutboxReader>();
        builder.Services.AddSingleton<IErpDteOutboxAcknowledgementService, ErpDteOutboxAcknowledgementService>();
        builder.Services.AddSingleton<IErpRuntimeApplySink, NoOpErpRuntimeApplySink>();
        builder.Services.AddSingleton<IErpDteDestinationGate, ErpDteDestinationGate>();
        builder.Services.AddSingleton<IErpDteOutboxPublisher, DisabledErpDteOutboxPublisher>();
        builder.Services.AddSingleton<IErpDteOutboxObserver, ErpDteOutboxObserver>();

        // Registered as a singleton, so one ActorResolver instance serves all requests.
        builder.Services.AddSingleton<ActorResolver>();
        builder.Services.AddSingleton<UdpTicker>();
        builder.Services.AddSingleton<ErpDteOutboxWorker>();
        builder.Services.AddSingleton<ErpRegistrationWorker>();
        // The hosted-service factory returns the same singleton, so code that injects
        // ErpRegistrationWorker talks to the instance the host is running. A plain
        // AddHostedService<T> would create a second instance.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ErpRegistrationWorker>());

        // Capa Data Access LAZY + Resilient: singleton de Programs + pool perezoso por
        // programa. NO contactamos Postgres en el arranque — el sistema arranca
        // parcial y degrada por estación.
        builder.Services.AddDataAccess(builder.Configuration);
        builder.Services.AddLicensingCapabilities();
        builder.Services.AddHardware();
        builder.Services.AddRawPrintTransports();

        builder.Services.AddIdentityData();

        // UdpServer como BackgroundService
        builder.Services.AddSingleton<UdpServer>();
        // Same pattern as the ERP worker: the UDP server the host starts is the singleton that
        // other services receive.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<UdpServer>());

        var app = builder.Build();

        // This callback runs once, after the server starts listening. Everything here is resolved
        // from the root provider, so only singleton or transient services belong in it.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            var logger = app.Services.GetRequiredService<ILogger<Program>>();
            var options = app.Services.GetRequiredService<IOptions<ServerOptions>>().Value;
            var effective = app.Services.GetRequiredService<IEffectiveProgramStore>();
            var pending = app.Services.GetRequiredService<IPendingProgramStore>();
            var dataAccessMode = app.Services.GetRequiredService<DataAccessModeProbe>();
            // This is the effective program result as of startup; its Success picks which of the
            // two lines below is logged.
            var waterblock = effective.Current;

            logger.LogInformation("Servicio Lanverex Server iniciado");
            // ListenPort comes from ServerOptions, while the address in the message is fixed text.
            logger.LogInformation("✅ Lanverex Server escuchando UDP en 0.0.0.0:{Port}", options.ListenPort);
            // app.Urls holds the addresses actually bound, joined with spaces.
            logger.LogInformation("🌐 API .NET 10 sobre {ApiUrl} usando {ProviderKind}", string.Join(" ", app.Urls), app.Services.GetRequiredService<IProgramStoreProviderAsync>().Kind);
            if (waterblock.Success)
                logger.LogInformation("✅ Efectiva {POS}@{ServidorPc}", waterblock.BdName, waterblock.ServerName);
            else
                logger.LogInformation("🔌 Efectiva: pool lazy no conectado aún (Lanverex.Server arranca sin Postgres activo y se conecta on-demand por udp o la API).");

            // This only logs a warning: the callback reports a pending program but does not apply
            // it.
            if (pending.Exists())
                logger.LogWarning("⚠️ Existe un programa pending en la estación.");

            // Logs the effective hardware strategy after the pending-program log,
            // co-located with the remaining startup messages.
            var strategyReader = app.Services.GetRequiredService<IStationHardwareStrategyReader>();
            logger.LogInformation("🔌 Estrategia efectiva: {Strategy} (cache local de config-badges)", strategyReader.Read());
            // Mode and Reason come from the DataAccessModeProbe status as read at startup.
            logger.LogInformation("💾 Data Access: {Mode} — {Reason}", dataAccessMode.Status.Mode, dataAccessMode.Status.Reason);
        });

        // Middleware order is the request order: rate limiting, compression, static files, then
        // authentication and authorization. Static file requests are answered before
        // authentication runs, and RequireAuthorization routes are checked only after the user has
        // been authenticated.
        app.UseRateLimiter();

        app.UseResponseCompression(); // gzip de respuestas grandes

        app.UseStaticFiles();

        app.UseAuthentication();
        app.UseAuthorization();

        app.MapErpJwtRequestGuard();
        app.MapErpRuntimeApplyEndpoint();

        // /health + minimal API + MVC controllers (incl. el tunnel HTTP/WS del kiosk, ADR-0013).
        app.MapGet("/health", static (IOptions<MonitorOptions> monitor) => Results.Json(new { ok = true, monitor.Value.ServiceName }))
            .AllowAnonymous();

        app.MapErpEndpoints();
        app.MapAuthEndpoints();
        // recipe/estado/nexusPrinter para los admin modals.
        app.MapGet("/api/admin/recipe-customization", static (AdminService admin, CancellationToken ct) => admin.GetRecipeCustomizationAsync(ct));
        // flags "es admin" + sección actual (QuickPath) para el shell de menús.
        app.MapGet("/api/admin/menu-customization", static (AdminService admin, CancellationToken ct) => admin.GetMenuCustomizationAsync(ct));
        // company name del tenant para construir el header del grid sin round-trip extra.
        app.MapGet("/api/admin/company-name", static (AdminService admin, CancellationToken ct) => admin.GetCompanyNameAsync(ct));
        // permissions agrupados por kind.
        app.MapGet("/api/admin/permissions/by-kind", static (AdminService admin, CancellationToken ct) => admin.GetPermissionsByKindAsync(ct));
        app.MapGet("/api/admin/erp-services/status", static (AdminService admin, CancellationToken ct) => admin.GetErpServiceStatusAsync(ct));
        app.MapGet("/api/admin/erp-capabilities", static (AdminService admin, CancellationToken ct) => admin.GetErpAppCapabilitiesAsync(ct));
        // Every route added to this group passes through ArchivesEndpointFilter before its handler
        // runs.
        var archiveRoutes = app.MapGroup("/api/admin/archives");
        archiveRoutes.AddEndpointFilter<ArchivesEndpointFilter>();
        // Paging defaults to start 1 and count 5, so ?count=20 alone becomes ArchiveQuery(1, 20,
        // null, null); when and direction pass through as given.
        archiveRoutes.MapGet("/", static (
            ArchiveControlService archives,
            int? start,
            int? count,
            string? when,
            string? direction,
            CancellationToken ct) =>
            archives.ListAsync(new ArchiveQuery(start ?? 1, count ?? 5, when, direction), ct));
        archiveRoutes.MapGet("/retry-work", static (ArchiveControlService archives, CancellationToken ct) => archives.ListRetryWorkAsync(ct));
        archiveRoutes.MapGet("/probe-work", static (ArchiveControlService archives, CancellationToken ct) => archives.ListProbeWorkAsync(ct));
        // limit is an optional query value and reaches FlushAllAsync as null when omitted.
        archiveRoutes.MapPost("/flush", async (ArchiveControlService archives, int? limit, CancellationToken ct) =>
        {
            var result = await archives.FlushAllAsync(limit, ct);
            return Results.Ok(result);
        });
        archiveRoutes.MapPost("/dead-letters/retry-all", async (ArchiveControlService archives, CancellationToken ct) =>
        {
            var result = await archives.RequeueAllDeadLettersAsync(ct);
            return TypedResults.Ok(result);
        });
        archiveRoutes.MapPost("/dead-letters/purge", async (ArchiveControlService archives, CancellationToken ct) =>
        {
            var result = await archives.PurgeDeadLettersOnlyAsync(ct);
            return TypedResults.Ok(result);
        });
        archiveRoutes.MapPost("/download-hold/clear-all", async (ArchiveControlService archives, CancellationToken ct) =>
        {
            var result = await archives.ClearAllDownloadHoldsAsync(ct);
            return TypedResults.Ok(result);
        });
        // The :long constraint means a non-numeric id does not match this route at all, while
        // resultType can be any string.
        archiveRoutes.MapPost("/{resultType}/{resultId:long}/retry", async (
            ArchiveControlService archives,
            string resultType,
            long resultId,
            CancellationToken ct) =>
        {
            var result = await archives.RequeueLostByIdAsync(resultType, resultId, ct);
            return TypedResults.Ok(result);
        });
        archiveRoutes.MapPost("/{resultType}/{resultId:long}/forget", async (
            ArchiveControlService archives,
            string resultType,
            long resultId,
            CancellationToken ct) =>
        {
            var result = await archives.ForgetLostByIdAsync(resultType, resultId, ct);
            return TypedResults.Ok(result);
        });

        // obtiene un access token fresco del ERP y resuelve la cabina de la
        // estación. Mismo flujo que el heartbeat — login + by-cabina-num.
        app.MapGet("/api/admin/config/fresh", static async (ErpAuthService erpAuth, ErpLanverexCredentialProvider tokenProvider, CancellationToken ct) =>
        {
            // The steps short-circuit in order, each with its own 503 reason: missing credentials
            // or API key, no token returned, missing station code, then unresolved cabina. A
            // missing station code is detected only after a token has been requested.
            var creds = await tokenProvider.ReadAsync(ct).ConfigureAwait(false);
            if (creds?.ApiKey is not { Length: > 0 } erpKey)
            {
                // Sin API_KEY no se puede autenticar → 503, no 200 null.
                return Results.Json(new { ok = false, reason = "api_key_missing" }, statusCode: 503);
            }

            var bearer = await erpAuth.GetFreshTokenAsync(erpKey, ct);
            if (string.IsNullOrWhiteSpace(bearer))
            {
                return Results.Json(new { ok = false, reason = "no_token_from_eb" }, statusCode: 503);
            }

            if (creds.StationCode is not { Length: > 0 } stationCode)
            {
                return Results.Json(new { ok = false, reason = "station_code_missing" }, statusCode: 503);
            }

            var cabinaInfo = await erpAuth.ResolveCabinaByCodeAsync(erpKey, bearer, stationCode, ct);
            if (cabinaInfo == null)
            {
                return Results.Json(new { ok = false, reason = "cabina_not_resolved" }, statusCode: 503);
            }

            // On success the body carries the ERP key and the fresh bearer token, together with
            // the cabina's base URL and its company, branch and cabina ids.
            return Results.Ok(new
            {
                ok = true,
                eb_base_url = cabinaInfo.ErpBaseUrl,
                company_id = cabinaInfo.CompanyId,
                branch_id = cabinaInfo.BranchId,
                cabina_id = cabinaInfo.CabinaId,
                erp_key = erpKey,
                access_token = bearer,
            });
        });

        // recordset/query stateless sobre las BD de programa.
        // Login: lee program/user → password_hash, devuelve row. Resto (recordset_*, query_*): POST/GET
        // body genéricos {program_id, schema?, table?, columns?, where?, order?, limit?, offset?}.
        app.MapPost("/api/program/user/login", async (ProgramDataLoginRequest req, ProgramDataAccessService svc, CancellationToken ct) =>
            {
                // The body may be null, in which case null ids and credentials reach LoginAsync; a
                // null result becomes 401. AllowAnonymous lets this route run without a token.
                var result = await svc.LoginAsync(req?.ProgramId, req?.Username, req?.Password, ct);
                return result is null ? Results.Unauthorized() : Results.Ok(result);
            })
            .AllowAnonymous();
        // The column list is wrapped as { columns = ... }, and this route, like the other
        // program-data routes below, requires authorization.
        app.MapPost("/api/program/{programId:int}/{schema?}/{table}/columns", async (int programId, string? schema, string table, ProgramDataColumnsRequest? req, ProgramDataAccessService svc, CancellationToken ct) =>
            {
                var cols = await svc.GetColumnsAsync(programId, schema, table, ct);
                return Results.Ok(new { columns = cols });
            })
            .RequireAuthorization();
        app.MapPost("/api/program/{programId:int}/{schema?}/{table}/raw", async (int programId, string? schema, string table, ProgramDataRawRequest? req, ProgramDataAccessService svc, CancellationToken ct) =>
            {
                var result = await svc.RecordsetWithoutColumnMetaAsync(programId, schema, table, req, ct);
                return Results.Ok(result);
            })
            .RequireAuthorization();
        // POST and GET share QueryAsync; the GET form passes null in place of a request body.
        app.MapPost("/api/program/{programId:int}/{schema?}/{table}", async (int programId, string? schema, string table, ProgramDataQueryRequest? req, ProgramDataAccessService svc, CancellationToken ct) =>
            {
                var result = await svc.QueryAsync(programId, schema, table, req, ct);
                return Results.Ok(result);
            })
            .RequireAuthorization();
        app.MapGet("/api/program/{programId:int}/{schema?}/{table}", async (int programId, string? schema, string table, ProgramDataAccessService svc, CancellationToken ct) =>
            {
                var result = await svc.QueryAsync(programId, schema, table, null, ct);
                return Results.Ok(result);
            })
            .RequireAuthorization();

        // Controllers are mapped after the minimal routes and go through the same middleware
        // pipeline.
        app.MapControllers();

        // Run blocks until the host shuts down.
        app.Run();
    }
}
