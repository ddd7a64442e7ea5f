/*
 * Configures and starts the web host: request size limits, logging, the data store, services, rate
 * limiting and compression are registered on the builder first. The built app then runs database
 * migrations, plus SQLite optimization when SQLite is the provider, before the request pipeline is
 * assembled in a fixed order. Hubs, API routes, client package and update routes, the auth and
 * terminal endpoints and the Razor components are mapped last. Each terminal endpoint turns the
 * claims principal into an actor and throws UnauthorizedAccessException when none resolves or when
 * an admin is required and the actor is not one.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.ResponseCompression;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Auth;
using Lanverex.Contracts;
using Lanverex.Infrastructure;
using Lanverex.Infrastructure.Persistence;
using Lanverex.Server.Announcements;
using Lanverex.Server.Arc;
using Lanverex.Server.Attachments;
using Lanverex.Server.Auth;
using Lanverex.Server.Authentication;
using Lanverex.Server.BankAccountRevalidation;
using Lanverex.Server.Licensing;
using Lanverex.Server.Web;
using Serilog;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Npgsql;
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using System.Threading.RateLimiting;

var options = new WebApplicationOptions
{
    Args = args
};

// A service's current directory is usually not its install folder, so the content root is pinned
// to the executable's directory and wwwroot and the client folders resolve beside it.
if (WindowsServiceHelpers.IsWindowsService())
{
    options.ContentRootPath = AppContext.BaseDirectory;
}

var builder = WebApplication.CreateBuilder(options);
// 150 * 1024 * 1024 = 157,286,400 bytes, applied to both Kestrel and IIS so the same cap holds
// whichever server hosts the app.
const int MaxRequestBodySize = 150 * 1024 * 1024; // 150MB

builder.WebHost.ConfigureKestrel(o =>
{
    o.Limits.MaxRequestBodySize = MaxRequestBodySize; // 150MB
});

builder.Services.Configure<IISServerOptions>(o =>
{
    o.MaxRequestBodySize = MaxRequestBodySize;
});

builder.Host.UseSerilog((ctx, services, cfg) => cfg
    .ReadFrom.Configuration(ctx.Configuration)
    .ReadFrom.Services(services)
    .Enrich.FromLogContext());

// A missing section falls back to default DataStoreOptions, so the later Database checks never
// dereference null.
var dataOptions = builder.Configuration
    .GetSection(DataStoreOptions.SectionName)
    .Get<DataStoreOptions>() ?? new DataStoreOptions();

// The SQLite file's directory must exist before infrastructure opens the database.
if (dataOptions.Database == DatabaseProvider.Sqlite)
{
    Directory.CreateDirectory(dataOptions.DataDirectory);
}

builder.Services
    .AddApplication()
    .AddInfrastructure(builder.Configuration)
    .AddServerPresentation()
    .AddAuthentication(dataOptions.Database)
    .AddArcServer();

if (dataOptions.Database == DatabaseProvider.Sqlite)
    builder.Services.AddHostedService<SqliteMaintenanceHostedService>();

// Pins are keyed by certificate subject common name, and all three names map to the same value.
builder.Services
    .AddClientSecurity(options =>
        options.Pinning.PinsBySubjectCn = new Dictionary<string, string>
        {
            ["localhost"] = "mrbH41yv/4gfz1t7TRHKCwsYvJwUy7KPu5nfDUAtvgc=",
            ["lanverex.com"] = "mrbH41yv/4gfz1t7TRHKCwsYvJwUy7KPu5nfDUAtvgc=",
            ["Lanverex.Local Root CA"] = "mrbH41yv/4gfz1t7TRHKCwsYvJwUy7KPu5nfDUAtvgc=",
        });

builder.Services
    .AddControllers()
    .AddJsonOptions(o =>
    {
        o.JsonSerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
    });

// The single AnnouncementService instance is also registered as a hosted service through a cast,
// so injected callers and the background work share one object; the cast requires
// AnnouncementService to be an AnnouncementHostedService.
builder.Services.AddSingleton<IAnnouncementService, AnnouncementService>();
builder.Services.AddHostedService(sp =>
    (AnnouncementHostedService)sp.GetRequiredService<IAnnouncementService>());

builder.Services.AddSingleton<ILicenseChecker, LicenseChecker>();
builder.Services.AddScoped<TerminalAdmission>();
builder.Services.AddOpenApi();

builder.Services.AddRateLimiter(opt =>
{
    opt.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Each remote IP gets a fixed window of 10 requests per minute with no queue, so an 11th
    // request inside the minute gets 429 at once; connections without a remote address all share
    // the "unknown" partition.
    opt.AddPolicy("client-report", httpContext =>
        RateLimitPartition.GetFixedWindowLimiter(
            partitionKey: httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            factory: _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 10,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0
            }));
});

builder.Services.AddResponseCompression(opt =>
{
    opt.EnableForHttps = true;
    // JSON and icon responses are added to the default compressible types.
    opt.MimeTypes = ResponseCompressionDefaults.MimeTypes
        .Concat(["application/json", "image/x-icon"]);
});

builder.WebHost.UseWebRoot(Path.Combine(
    builder.Environment.ContentRootPath, "wwwroot"));

var app = builder.Build();

app.UseResponseCompression();

// The migrator is resolved in its own scope and awaited before RunAsync, so no request reaches an
// unmigrated schema.
using (var scope = app.Services.CreateScope())
{
    var migrator = scope.ServiceProvider.GetRequiredService<DatabaseMigrator>();
    await migrator.MigrateAsync();
}

if (dataOptions.Database == DatabaseProvider.Sqlite)
    await SqliteOptimizer.OptimizeDatabaseAsync(dataOptions.ConnectionString);

// Forwarded headers are honoured only from loopback proxies, which decides the RemoteIpAddress
// seen by the rate limiter and session refresh.
app.UseForwardedHeaders(new ForwardedHeadersOptions
{
    ForwardedHeaders = ForwardedHeaders.XForwardedFor
                     | ForwardedHeaders.XForwardedProto
                     | ForwardedHeaders.XForwardedHost,
    KnownProxies = { IPAddress.Loopback, System.Net.IPAddress.IPv6Loopback },
});

// The client security gate runs before authentication; the terminal and fixed-session middleware
// come after authorization so HttpContext.User is already populated, and rate limiting follows
// them.
app.UseMiddleware<ClientSecurityGateMiddleware>();
app.UseAuthentication();
app.UseAuthorization();

app.UseMiddleware<TerminalAccessMiddleware>();
app.UseMiddleware<FixedSessionGuardMiddleware>();
app.UseRateLimiter();

var clientRoot = Path.Combine(builder.Environment.ContentRootPath, ClientDistribution.ClientDirName);
app.UseClientPackages(clientRoot);
app.UseClientUpdates(Path.Combine(builder.Environment.ContentRootPath, ClientDistribution.UpdatesDirName));

app.MapNexusHub();
await app.MapLanverexAsync();
app.MapOpenApi();

app.MapArcServerEndpoints();
app.MapArcServerHandshake();

// Both the bare and trailing-slash paths redirect to the client's index page.
app.MapGet("/client", () => Results.LocalRedirect("/client/index.html"));
app.MapGet("/client/", () => Results.LocalRedirect("/client/index.html"));

// ---- Client auth endpoints ------------------------------------------------
// Session refresh and the signed-in-session controls used by the terminal
// client -- terminals, session timeout and the fixed register.

app.MapPost("/api/auth/refresh", async (
    RefreshSessionRequest request,
    HttpContext http,
    AuthService auth,
    TerminalAdmission terminals,
    IOptionsMonitor<JwtBearerOptions> jwtOptions,
    IOptions<SecurityOptions> securityOptions,
    IClock clock,
    CancellationToken ct) =>
{
    // The refresh is bound to the caller's IP, user agent, current JWT options and clock; a null
    // session becomes UnauthorizedAccessException.
    var session = await auth.RefreshSessionAsync(
        request.RefreshToken,
        http.Connection.RemoteIpAddress?.ToString(),
        http.Request.Headers.UserAgent.ToString(),
        jwtOptions.CurrentValue,
        securityOptions.Value,
        clock.Now,
        ct);

    if (session is null)
    {
        throw new UnauthorizedAccessException();
    }

    return session;
});

app.MapGet("/api/terminals", async (
    ClaimsPrincipal user,
    ActorResolver actors,
    TerminalService service,
    CancellationToken ct) =>
{
    // RequireAuthorization only demands an authenticated user; the principal must also resolve to
    // a known actor.
    if (actors.Resolve(user) is null)
    {
        throw new UnauthorizedAccessException();
    }

    return await service.GetTerminalsAsync(ct);
}).RequireAuthorization();

app.MapPut("/api/terminals/session-timeout", async (
    SessionTimeoutRequest request,
    ClaimsPrincipal user,
    ActorResolver actors,
    TerminalService service,
    CancellationToken ct) =>
{
    var actor = actors.Resolve(user);
    if (actor is null)
    {
        throw new UnauthorizedAccessException();
    }

    // Only the Admin role may change the session timeout configuration.
    if (actor.Role != UserRole.Admin)
    {
        throw new UnauthorizedAccessException();
    }

    return await service.SetSessionTimeoutConfigurationAsync(request, ct);
}).RequireAuthorization();

app.MapPut("/api/terminals/fixed-register", async (
    FixedRegisterRequest request,
    ClaimsPrincipal user,
    ActorResolver actors,
    TerminalService service,
    CancellationToken ct) =>
{
    var actor = actors.Resolve(user);
    if (actor is null)
    {
        throw new UnauthorizedAccessException();
    }

    // Only the Admin role may set the fixed register.
    if (actor.Role != UserRole.Admin)
    {
        throw new UnauthorizedAccessException();
    }

    return await service.SetFixedRegisterAsync(request, ct);
}).RequireAuthorization();

app.MapGet("/api/terminals/{id:guid}", async (
    Guid id,
    ClaimsPrincipal user,
    ActorResolver actors,
    TerminalService service,
    CancellationToken ct) =>
{
    if (actors.Resolve(user) is null)
    {
        throw new UnauthorizedAccessException();
    }

    return await service.GetTerminalAsync(id, ct);
}).RequireAuthorization();

// Razor components use interactive server rendering, and MapStaticAssets serves their static
// assets.
app.MapRazorComponents<Lanverex.Client.Web.Pages.AppHost>()
    .AddInteractiveServerRenderMode();
app.MapStaticAssets();

// RunAsync keeps the host running until shutdown.
await app.RunAsync();
