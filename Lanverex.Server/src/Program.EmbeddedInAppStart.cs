/*
 * Boots the embedded Lanverex server. It refuses to start unless it finds connection info with a
 * database password and a valid license file, then sets up logging, configuration overrides, the
 * PostgreSQL-backed services, rate limits, optional JWT authentication and compression, builds the
 * app and maps the HTTP API. The license gate middleware is registered first, then compression,
 * forwarded headers and rate limiting. Routes come in three groups: client setup and terminal
 * management, SAC card, macro and purchase calls under the "sac" limiter, and cobranza payment
 * calls under the "cobranza" limiter. Health, auth and admin routes are mapped alongside them.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.IdentityModel.Tokens;
using Lanverex.Contracts;
using Lanverex.Application.Service;
using Lanverex.Application.Admin;
using Lanverex.Countries.Mexico;
using Lanverex.Server.Api;
using Lanverex.Server.Auth;
using Lanverex.Server.Config;
using Lanverex.Server.Middleware;
using Lanverex.Infrastructure;
using Lanverex.Domain;
using Lanverex.Client;
using Lanverex.Tunnel;
using Lanverex.Hardware;
using Lanverex.Licensing;
using Npgsql;
using System.Threading.RateLimiting;
using Lanverex.Server;
using Serilog;
using Serilog.Formatting.Json;

var builder = WebApplication.CreateBuilder(args);

// Graceful shutdown: da tiempo a la purga de Suc y a terminar peticiones en curso.
builder.Host.ConfigureHostOptions(o => o.ShutdownTimeout = TimeSpan.FromSeconds(60));

// ---------- Servicio de Windows ----------
// Activo solo al correr con --windows-service (lo registra el instalador); la
// consola normal de dev no lo activa. Con Serilog debe ir antes de UseSerilog.
if (args.Contains("--windows-service"))
    builder.Host.UseWindowsService();

// ---------- Requisito de licencia (servidor embebido en la app Lanverex) ----------
var con = Lanverex.Server.ServiceMode.ReadConnectionInfo();
// A missing connection record or a blank database password stops startup here, before the host is
// built, so no request is ever served without a usable database.
if (con is null || string.IsNullOrWhiteSpace(con.Value.DbPassword))
    throw new InvalidOperationException("Lanverex no está configurado en este equipo. Ejecute la app de Lanverex para completar la instalación.");

// The license file is read from the executable's folder, not the working directory, so it is found
// whether the process runs as a Windows service or from a console.
var licensePath = Path.Combine(AppContext.BaseDirectory, "license.json");
if (!File.Exists(licensePath))
    throw new InvalidOperationException("Lanverex no está activado: falta license.json. Active la licencia desde la app Lanverex.");
var license = Lanverex.Licensing.LicenseValidator.Validate(File.ReadAllText(licensePath));
// Any status other than Valid aborts startup, and the validator's reason is put into the exception
// message.
if (license.Status != Lanverex.Licensing.LicenseStatus.Valid)
    throw new InvalidOperationException("Licencia inválida: " + license.Reason + ". Revise license.json o contacte a soporte.");

// Logs are written as JSON to one file per day, with the date stamp inserted after the hyphen in
// the file name. Only the five newest files are kept, and other sinks and levels still come from
// configuration.
builder.Host.UseSerilog((ctx, services, cfg) => cfg
    .ReadFrom.Configuration(ctx.Configuration)
    .WriteTo.File(
        new Serilog.Formatting.Json.JsonFormatter(),
        Path.Combine(FolderHelper.GetLogsFolder(), "Lanverex.Server-.log"),
        rollingInterval: Serilog.RollingInterval.Day,
        retainedFileCountLimit: 5));

var positionalArgs = args.Where(a => !a.StartsWith("-")).ToArray();
if (positionalArgs.Length > 0)
    builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["Urls"] = positionalArgs[0] });

// Forzar modo gestionado en MODO EMBED: el servidor está dentro de la app MAUI,
// no debe opcionarse a sí mismo. Corre en modo Self con connection.json.
builder.Configuration["HardwareService:Mode"] = "Self";
// These values are assigned in code, so they apply no matter what appsettings contains for these
// keys.
builder.Configuration["Server:AuthMode"] = "EmbeddedTrust";

// DataProtection: guarda las claves en %ProgramData%\Lanverex\keys para que las
// sesiones sobrevivan un reinicio del equipo. Sin esto cada arranque genera una
// clave nueva y se pierden (error 500 en el login por panel).
builder.Services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(FolderHelper.GetKeyRingFolder()));

// Registers IHttpClientFactory so that services can create HttpClient instances without managing
// their lifetime.
builder.Services.AddHttpClient();

// Pooling allows at most 20 connections. Opening a connection times out after 30 seconds and each
// command after 120, so long purges or reports have room to finish.
var cs = $"Host={con.Value.DbHost};Port={con.Value.DbPort};Database={con.Value.DbName};Username={con.Value.DbUser};Password={con.Value.DbPassword};Pooling=true;Timeout=30;CommandTimeout=120;Maximum Pool Size=20";
// Infrastructure is registered with the connection string built above, and the validated license
// is handed to DI so later components, such as the license gate, can read it.
builder.Services.AddLanverexInfrastructure(cs);
builder.Services.AddLanverexCatalog();
builder.Services.UseLicense(license);
builder.Services.AddCorsPolicy();

builder.Services.AddRateLimiter(o =>
{
    // Requests over a limit get HTTP 429 instead of the middleware's default 503.
    o.RejectionStatusCode = 429;
    // Each policy returns the same constant partition key for every request, so all callers share
    // one window. For example, the 11th login within a minute is rejected, whoever sends it.
    o.AddPolicy("login", _ => RateLimitPartition.GetFixedWindowLimiter("login", _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1) }));
    o.AddPolicy("sac", _ => RateLimitPartition.GetFixedWindowLimiter("sac", _ => new FixedWindowRateLimiterOptions { PermitLimit = 100, Window = TimeSpan.FromMinutes(1) }));
    o.AddPolicy("cobranza", _ => RateLimitPartition.GetFixedWindowLimiter("cobranza", _ => new FixedWindowRateLimiterOptions { PermitLimit = 60, Window = TimeSpan.FromMinutes(1) }));
});

// JWT signing key (SJ: sesiones de cuenta <c>users</c>). Misma ruta de config que el endpoint de emisión.
if (builder.Configuration["TerminalAuth:JwtSigningKey"] is { Length: >= 32 } jwtKey)
{
    // Bearer authentication is registered only when the key has at least 32 characters. The key's
    // ASCII bytes form the symmetric key, and with zero clock skew a token is rejected as soon as
    // its expiry passes.
    builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
        .AddJwtBearer(o =>
        {
            o.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuer = false,
                ValidateAudience = false,
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = new SymmetricSecurityKey(System.Text.Encoding.ASCII.GetBytes(jwtKey)),
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromMinutes(0)
            };
        });
    // ActorResolver is registered only inside this block, so the purge and server-log endpoints
    // can resolve it only when a signing key is configured.
    builder.Services.AddScoped<Lanverex.Server.Auth.ActorResolver>();
}

builder.Services.AddResponseCompression(options =>
{
    // Compression also applies over HTTPS. Gzip and Brotli are both registered, and the encoding
    // is negotiated from the client's Accept-Encoding header.
    options.EnableForHttps = true;
    options.Providers.Add<GzipCompressionProvider>();
    options.Providers.Add<BrotliCompressionProvider>();
});

var app = builder.Build();

// Registered before every other middleware here, so the license gate sees each request first.
app.UseMiddleware<LicenseGateMiddleware>();

    app.UseResponseCompression();

    var forwardedOptions = new ForwardedHeadersOptions
    {
        ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
    };
    // Clearing KnownNetworks changes which proxies the X-Forwarded-For and X-Forwarded-Proto
    // headers are honored from, and this affects the client IP and scheme seen by later
    // middleware.
    forwardedOptions.KnownNetworks.Clear();
    app.UseForwardedHeaders(forwardedOptions);

    app.UseRateLimiter();

    // A plain-text liveness probe that sits outside the rate-limited groups.
    app.MapGet("/_health", () => Results.Text("Lanverex Server API is running"));

    app.MapAuthEndpoints();
    app.MapAdminEndpoints();

var cliGroup = app.MapGroup("/api/client").WithTags("Client");

cliGroup.MapGet("/setup", async (ISetupService setup, CancellationToken ct) =>
{
    var branches = await setup.GetBranchesAsync(ct);
    return TypedResults.Ok(branches);
});

// groupName has no route placeholder, so it binds from the query string, as in
// /api/client/macros?groupName=....
cliGroup.MapGet("/macros", async (string groupName, ISetupService setup, CancellationToken ct) =>
{
    var macros = await setup.GetMacrosByGroupAsync(groupName, ct);
    return TypedResults.Ok(macros);
});

cliGroup.MapGet("/macros/category/{category}", async (string category, IMacroLibraryService macroLibrary, CancellationToken ct) =>
{
    var macros = await macroLibrary.ListByCategoryAsync(category, ct);
    return TypedResults.Ok(macros);
});

cliGroup.MapPost("/register-terminal", async (TerminalRegistrationRequest request, ISetupService setup, CancellationToken ct) =>
{
    var terminal = await setup.RegisterTerminalAsync(request, ct);

    // Sucursal SIN terminal Master = central. Solo en ese caso devuelve su
    // hardware (impresora ticket/matricial, cajón, escáner, balanza, display) al
    // terminal recién registrado para que inicie sin impresora ni serie locales.
    // JAMÁS se aplica en una sucursal de punto de venta (que sí trae su propia
    // impresora y lectores): ahí cada terminal usa el suyo.
    var cfg = await setup.GetBranchConfigAsync(request.BranchId, ct);
    var terminals = await setup.ListTerminalsAsync(request.BranchId, ct);
    // A branch is treated as central when none of its listed terminals has the Master role. The
    // list is fetched after the registration call, so if that call stores the terminal, its own
    // role counts too.
    var esCentral = !terminals.Any(x => x.Role == TerminalRole.Master);
    // Hardware is sent only for a central branch that also has a stored config. Otherwise
    // EntregarHardware is false and all six device fields are null.
    var entregarHw = esCentral && cfg is not null;

    return TypedResults.Ok(new TerminalRegistrationResult(terminal, new(
        EntregarHardware: entregarHw,
        TicketPrinter: entregarHw ? cfg!.TicketPrinter : null,
        CashDrawer: entregarHw ? cfg!.CashDrawer : null,
        ThermalPrinter: entregarHw ? cfg!.ThermalPrinter : null,
        Scale: entregarHw ? cfg!.Scale : null,
        Scanner: entregarHw ? cfg!.Scanner : null,
        Display: entregarHw ? cfg!.PoleDisplay : null)));
});

cliGroup.MapPost("/terminals", async (Lanverex.Contracts.UpdateTerminalRequest request, ISetupService setup, CancellationToken ct) =>
{
    var terminal = await setup.UpdateTerminalAsync(request, ct);
    return TypedResults.Ok(terminal);
});

cliGroup.MapPost("/connection-test", async (ConnectionTestRequest request, IConnectionTestService connectionTest, CancellationToken ct) =>
{
    var tested = await connectionTest.TestAsync(request, ct);
    return TypedResults.Ok(tested);
});

cliGroup.MapGet("/terminals", async (Guid? branchId, ISetupService setup, CancellationToken ct) =>
{
    var terminals = await setup.ListTerminalsAsync(branchId, ct);
    return TypedResults.Ok(terminals);
});

cliGroup.MapPost("/heartbeats", async (TerminalHeartbeatRequest request, ISetupService setup, CancellationToken ct) =>
{
    var terminal = await setup.RecordHeartbeatAsync(request, ct);
    return TypedResults.Ok(terminal);
});

cliGroup.MapPost("/purge-traffic", async (InfrastructureDataPurgeService purge, Lanverex.Server.Auth.ActorResolver actors, System.Security.Claims.ClaimsPrincipal user, CancellationToken ct) =>
{
    // Acción destructiva → solo administrador (Spec 2).
    await actors.ResolveAsync(user, ct);
    // ResolveAsync must run first, because RequireAdmin checks the actor that it resolved from the
    // caller's claims.
    actors.RequireAdmin();
    var r = await purge.PurgeTrafficAsync(ct);
    return TypedResults.Ok(r);
});

// tail defaults to 500 when the query string leaves it out, and the log service decides how that
// count is applied.
cliGroup.MapGet("/logs/server", async (ServerLogService logService, Lanverex.Server.Auth.ActorResolver actors, System.Security.Claims.ClaimsPrincipal user, int tail = 500, CancellationToken ct = default) =>
{
    await actors.ResolveAsync(user, ct);
    actors.RequireAdmin();
    var result = await logService.TailAsync(tail, ct);
    return TypedResults.Ok(result);
});

var sacGroup = app.MapGroup("/api/sac");
// Every route mapped on this group shares the 100-requests-per-minute "sac" window.
sacGroup.RequireRateLimiting("sac");

sacGroup.MapGet("/clients/scan/{cardNumber}", async (string cardNumber, ICardService cards, CancellationToken ct) =>
{
    var client = await cards.FindByTrackOrCardAsync(cardNumber, ct);
    // An unknown card or track returns 204 No Content rather than 404, so callers must treat an
    // empty response as "no client".
    return client is null ? Results.NoContent() : Results.Ok(client);
});

sacGroup.MapGet("/clients/{id}", async (Guid id, Lanverex.Application.Clients.ClientService clients, CancellationToken ct) =>
{
    var client = await clients.GetAsync(id, ct);
    return TypedResults.Ok(client);
});

sacGroup.MapPost("/cards", async (CreateCardRequest request, ICardService cards, CancellationToken ct) =>
{
    var card = await cards.CreateCardAsync(request, ct);
    return TypedResults.Ok(card);
});

sacGroup.MapGet("/reports/stats", async (Lanverex.Application.Reports.ReportService reports, CancellationToken ct) =>
{
    var stats = await reports.GetBasicStatsAsync(ct);
    return TypedResults.Ok(stats);
});

sacGroup.MapGet("/macros/category/{category}", async (string category, IMacroLibraryService macroLibrary, CancellationToken ct) =>
{
    var macros = await macroLibrary.ListByCategoryAsync(category, ct);
    return TypedResults.Ok(macros);
});

sacGroup.MapGet("/macros/community", async (IMacroLibraryService macroLibrary, CancellationToken ct) =>
{
    var macros = await macroLibrary.GetApprovedCommunityMacrosAsync(ct);
    return TypedResults.Ok(macros);
});

sacGroup.MapGet("/macros/pending", async (IMacroLibraryService macroLibrary, CancellationToken ct) =>
{
    var macros = await macroLibrary.GetPendingReportsAsync(ct);
    return TypedResults.Ok(macros);
});

sacGroup.MapPost("/purchases", async (RegisterPurchaseRequest request, IPdvService pdv, CancellationToken ct) =>
{
    var purchase = await pdv.RegisterPurchaseAsync(request, ct);
    return TypedResults.Ok(purchase);
});

sacGroup.MapGet("/applications/daily-amount", async (Lanverex.Application.PosApply.PosApplyService posApply, CancellationToken ct) =>
{
    var amount = await posApply.GetApplicationsDailyAmountAsync(ct);
    return TypedResults.Ok(amount);
});

var cobranzaGroup = app.MapGroup("/api/cobranza");
// Cobranza routes share the 60-requests-per-minute window.
cobranzaGroup.RequireRateLimiting("cobranza");

// Simulation requires no authorization, unlike the commit endpoint below.
cobranzaGroup.MapPost("/simulations", async (PaymentSimulationRequest request, IPaymentService payments, CancellationToken ct) =>
{
    var result = await payments.SimulateAsync(request, ct);
    return TypedResults.Ok(result);
});

// Committing a payment needs an authenticated caller who also holds the "sales.credit" permission,
// on top of the cobranza rate limit.
cobranzaGroup.MapPost("/payments", async (PaymentCommitRequest request, IPaymentService payments, CancellationToken ct) =>
{
    var result = await payments.CommitAsync(request, ct);
    return TypedResults.Ok(result);
}).RequireAuthorization().RequirePermission("sales.credit");

// Blocks until shutdown, and the 60-second shutdown timeout set at the top gives in-flight
// requests time to finish.
app.Run();
