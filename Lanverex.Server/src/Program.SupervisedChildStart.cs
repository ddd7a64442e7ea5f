/*
 * Configures and runs the web server, with an installer mode that exits instead of serving.
 * Startup fails in production when the Stripe secrets are missing. Services are then registered:
 * hardware adapters, fiscal, licensing, backup and tunnel services, JWT authentication, persisted
 * data-protection keys, per-IP rate limits, trusted proxies and compression. The request pipeline
 * adds cache and security headers, serves static files, and re-checks every authenticated caller
 * against the users table before authorization runs. After endpoints are mapped and startup
 * migrations finish, installer arguments lead to an install under an operation lock and a process
 * exit code; otherwise the server binds and runs until shutdown.
 */
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Lanverex.Application;
using Lanverex.Infrastructure.Fiscal.Verifactu;
using Npgsql;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Hardware.Adapters;
using Lanverex.Hardware.Abstractions;
using Lanverex.Infrastructure;
using Lanverex.Server.Auth;
using Lanverex.Server.Api;
using Lanverex.Server.Backups;
using Lanverex.Server.Sales;
using Lanverex.Server.Licensing;
using Lanverex.Server.Endpoints;
using Lanverex.Server.Hardware;
using Lanverex.Server.Operations;
using Lanverex.Server.Tenancy;
using Lanverex.Tunnel;
using Lanverex.UI.Services;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Security.Claims;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Lanverex.Server.Printing;
using Serilog;

// TryCreateSupervisedChild may return null, so the working directory changes only when a
// supervised child is created, and before the builder reads any relative paths.
var supervisedChild = LanverexChildHost.TryCreateSupervisedChild(args);
supervisedChild?.ApplyChildWorkingDirectory();

var builder = WebApplication.CreateBuilder(args);

// Serilog takes its sinks and levels from configuration, can use registered services, and adds
// properties pushed onto the log context.
builder.Host.UseSerilog((context, services, config) => config
    .ReadFrom.Configuration(context.Configuration)
    .ReadFrom.Services(services)
    .Enrich.FromLogContext());

// When the process is not running as a Windows service, UseWindowsService has no effect, so the
// same host also runs from a console.
builder.Host.UseWindowsService(options =>
{
    options.ServiceName = "LanveRex";
});

// The missing secrets fall back to empty strings, which the production check below rejects. The
// payment link may stay null.
var stripeSecret = builder.Configuration["Stripe:SecretKey"] ?? "";
var stripeWebhookSecret = builder.Configuration["Stripe:WebhookSecret"] ?? "";
var stripePaymentLink = builder.Configuration["Stripe:PaymentLink"];
var isProduction = builder.Environment.IsProduction();

// This fails fast at startup rather than at the first webhook or payment call. Other environments
// start without the Stripe keys.
if (isProduction)
{
    if (string.IsNullOrWhiteSpace(stripeSecret))
        throw new InvalidOperationException("Stripe__SecretKey must be configured in production. Run: dotnet user-secrets set 'Stripe:SecretKey' <your-key>");
    if (string.IsNullOrWhiteSpace(stripeWebhookSecret))
        throw new InvalidOperationException("Stripe__WebhookSecret must be configured in production. Run: dotnet user-secrets set 'Stripe:WebhookSecret' <your-secret>");
}

builder.Services.AddLanverexApplication();
builder.Services.AddLanverexInfrastructure();
// Each adapter falls back to a loopback default when its setting is absent. A non-numeric port
// makes int.Parse throw and stops startup. Scanner and printer both default to port 9100.
builder.Services.AddLanverexHardware(h =>
{
    h.Scanner = new TcpLineScannerAdapter(
        builder.Configuration["Hardware:Scanner:Host"] ?? "127.0.0.1",
        int.Parse(builder.Configuration["Hardware:Scanner:Port"] ?? "9100"));
    h.Printer = new TcpEscPosPrinterAdapter(
        builder.Configuration["Hardware:Printer:Host"] ?? "127.0.0.1",
        int.Parse(builder.Configuration["Hardware:Printer:Port"] ?? "9100"));
    h.Scale = new HttpScaleAdapter(
        builder.Configuration["Hardware:Scale:Url"] ?? "http://localhost:8765/weight");
});
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<ActorResolver>();
builder.Services.AddScoped<TenantUserProvisioningService>();
builder.Services.AddSingleton<AuthTokenService>();
builder.Services.AddSingleton<ProcessRunner>();
builder.Services.AddScoped<LicenseService>();
builder.Services.AddScoped<AiService>();
// When Verifactu:Endpoint is not configured, the client receives null for its endpoint.
builder.Services.AddScoped(_ => new VerifactuClient(endpoint: builder.Configuration["Verifactu:Endpoint"]));
builder.Services.AddScoped<VerifactuLookupService>();
builder.Services.AddScoped<VerifactuQueueProcessor>();
builder.Services.AddScoped<SaleCompletionService>();
builder.Services.AddScoped<WorkOrderCheckoutService>();
builder.Services.AddScoped<PrintingService>();
builder.Services.AddScoped<BrandConfigurationService>();
builder.Services.AddScoped<BrandPackageInstaller>();
builder.Services.AddScoped<WorkstationSetupService>();
builder.Services.AddScoped<CompanyRegistrationNumberService>();
builder.Services.AddScoped<SetupIdentityService>();
builder.Services.AddScoped<PublicSetupCompletionService>();
builder.Services.AddScoped<CountryProfileService>();
// The parameter named _ is the service provider. A new HttpClient from the factory goes to each
// scoped instance.
builder.Services.AddScoped<SystemUpdateService>(_ => new SystemUpdateService(
    _.GetRequiredService<IHttpClientFactory>().CreateClient(),
    _.GetRequiredService<ProcessRunner>(),
    _.GetRequiredService<IUserRepository>(),
    _.GetRequiredService<LicenseService>(),
    _.GetRequiredService<CloudBackupService>(),
    _.GetRequiredService<Microsoft.Extensions.Options.IOptionsMonitor<LanverexOptions>>()));
builder.Services.AddSingleton<TunnelService>();
builder.Services.AddScoped<TunnelMonitor>();
// IFiscalValidator resolves through IFiscalProvider and a cast, so one scope gets a single
// VerifactuFiscalProvider for both interfaces. The cast throws if IFiscalProvider is ever
// registered with a different type.
builder.Services.AddScoped<IFiscalProvider>(sp =>
    new VerifactuFiscalProvider(sp.GetRequiredService<VerifactuClient>()));
builder.Services.AddScoped<IFiscalValidator, VerifactuFiscalProvider>(sp =>
    (VerifactuFiscalProvider)sp.GetRequiredService<IFiscalProvider>());
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        // Claim types stay as they are written in the token. The account-check middleware below
        // reads shopId, NameIdentifier and Email under exactly those types.
        options.MapInboundClaims = false;
        options.RequireHttpsMetadata = true;
    });
// AdminOnly compares roles with the text of UserRole.Admin, so the role claim must hold the enum
// name.
builder.Services.AddAuthorization(options =>
    options.AddPolicy("AdminOnly", p =>
        p.RequireRole(UserRole.Admin.ToString())));

// Key files live in a keys folder under the data directory. Both folders are created before data
// protection is configured with that path.
var dataDir = ResolveDataDirectory();
var keyDir = Path.Combine(dataDir, "keys");
Directory.CreateDirectory(dataDir);
Directory.CreateDirectory(keyDir);

builder.Services.AddSingleton<TerminalAdmission>();

builder.Services.AddHostedService<AutomatedBackupService>();
builder.Services.AddSingleton<BackupCoordinator>();
// TunnelService is resolved from its singleton registration, so the background instance the host
// runs is the one injected into other services.
builder.Services.AddHostedService(sp => sp.GetRequiredService<TunnelService>());
builder.Services.AddHostedService<VerifactuQueueWorker>();
builder.Services.AddHostedService<UpdateWindowService>();
builder.Services.AddHostedService<JobsHeartbeatService>();
builder.Services.AddHostedService<SetupRetentionService>();

// When configuring the key folder throws, keys go to a keys folder beside the application
// binaries. Both branches use the same application name, so only the key location differs.
try
{
    builder.Services.AddDataProtection()
        .PersistKeysToFileSystem(new DirectoryInfo(keyDir))
        .SetApplicationName("BarbaQueue");
}
catch (Exception)
{
    var fallbackDir = Path.Combine(AppContext.BaseDirectory, "keys");
    Directory.CreateDirectory(fallbackDir);
    builder.Services.AddDataProtection()
        .PersistKeysToFileSystem(new DirectoryInfo(fallbackDir))
        .SetApplicationName("BarbaQueue");
}

// Limits are counted per remote IP in fixed one-minute windows. Requests with no remote address
// share the "anonymous" partition.
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // The global limiter applies to every request that is not exempted, on top of any endpoint
    // policy. An /api group call therefore counts against both the global limit and the Api
    // policy.
    options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context =>
        RateLimitPartition.GetFixedWindowLimiter(
            context.Connection.RemoteIpAddress?.ToString() ?? "anonymous",
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 100,
                Window = TimeSpan.FromMinutes(1)
            }));
    // This is one unpartitioned window for all callers of endpoints that use the policy. With
    // QueueLimit 0, the sixth request within the same minute gets 429 at once instead of waiting.
    options.AddFixedWindowLimiter(RateLimitPolicies.Login, limiter =>
    {
        limiter.PermitLimit = 5;
        limiter.Window = TimeSpan.FromMinutes(1);
        limiter.QueueLimit = 0;
    });
    // The /api groups' policy, per remote IP with the same window as the global limiter.
    options.AddPolicy(RateLimitPolicies.Api, context =>
        RateLimitPartition.GetFixedWindowLimiter(
            context.Connection.RemoteIpAddress?.ToString() ?? "anonymous",
            _ => new FixedWindowRateLimiterOptions { PermitLimit = 100, Window = TimeSpan.FromMinutes(1) }));
});
builder.Services.Configure<ForwardedHeadersOptions>(options =>
{
    // Forwarded client IP and scheme are accepted only from loopback and the 10/8, 172.16/12 and
    // 192.168/16 ranges. Clearing the lists first removes the default entries.
    options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
    options.KnownNetworks.Clear();
    options.KnownProxies.Clear();
    options.KnownProxies.Add(IPAddress.Loopback);
    options.KnownProxies.Add(IPAddress.IPv6Loopback);
    options.KnownNetworks.Add(new Microsoft.AspNetCore.HttpOverrides.IPNetwork(
        IPAddress.Parse("10.0.0.0"), 8));
    options.KnownNetworks.Add(new Microsoft.AspNetCore.HttpOverrides.IPNetwork(
        IPAddress.Parse("172.16.0.0"), 12));
    options.KnownNetworks.Add(new Microsoft.AspNetCore.HttpOverrides.IPNetwork(
        IPAddress.Parse("192.168.0.0"), 16));
});

// Compression also applies over HTTPS. Brotli is listed first, and both providers use their
// fastest level.
builder.Services.AddResponseCompression(options =>
{
    options.EnableForHttps = true;
    options.Providers.Add<BrotliCompressionProvider>();
    options.Providers.Add<GzipCompressionProvider>();
});

builder.Services.Configure<BrotliCompressionProviderOptions>(options =>
    options.Level = CompressionLevel.Fastest);
builder.Services.Configure<GzipCompressionProviderOptions>(options =>
    options.Level = CompressionLevel.Fastest);

// Minimal API JSON bodies are read and written with camelCase property names.
builder.Services.Configure<Microsoft.AspNetCore.Http.Json.JsonOptions>(options =>
{
    options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
});

// Both settings stores keep their files in the configured config directory. The cloud backup store
// also gets the data-protection provider.
builder.Services.AddSingleton(sp => new AiSettingsStore(
    Path.Combine(sp.GetRequiredService<ILanverexPaths>().ConfigDirectory, "ai.json")));
builder.Services.AddSingleton<CloudBackupSettingsStore>(sp => new CloudBackupSettingsStore(
    Path.Combine(sp.GetRequiredService<ILanverexPaths>().ConfigDirectory, "cloud-backups.json"),
    sp.GetRequiredService<IDataProtectionProvider>()));
builder.Services.AddScoped<DiagnosticsSupportService>(sp => new DiagnosticsSupportService(
    settings: sp.GetRequiredService<ILanverexSettings>(),
    paths: sp.GetRequiredService<ILanverexPaths>(),
    logging: sp.GetRequiredService<IOptions<ObservabilityOptions>>().Value,
    users: sp.GetRequiredService<IUserRepository>(),
    fiscal: sp.GetRequiredService<IFiscalProvider>(),
    verifactuQueue: sp.GetRequiredService<IVerifactuQueueRepository>(),
    cashSessions: sp.GetRequiredService<ICashSessionRepository>(),
    quotes: sp.GetRequiredService<IQuoteRepository>(),
    appointments: sp.GetRequiredService<IAppointmentRepository>(),
    inventoryMovements: sp.GetRequiredService<IInventoryMovementRepository>(),
    asyncJobs: sp.GetRequiredService<IAsyncJobRepository>(),
    auditLog: sp.GetRequiredService<IAuditLogRepository>()));
builder.Services.AddScoped(sp => new CloudBackupService(
    hardware: sp.GetRequiredService<IHardwareConfigRepository>(),
    users: sp.GetRequiredService<IUserRepository>(),
    license: sp.GetRequiredService<LicenseService>(),
    settingsStore: sp.GetRequiredService<CloudBackupSettingsStore>(),
    processRunner: sp.GetRequiredService<ProcessRunner>()));

var app = builder.Build();

// For "/" and .html paths the headers are set in OnStarting, which runs after the static file
// middleware has added ETag and Last-Modified, so their removal takes effect. The path is read
// before UseDefaultFiles rewrites "/" to the default document.
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value;
    if (path is not null && (path == "/" || path.EndsWith(".html", StringComparison.OrdinalIgnoreCase)))
    {
        context.Response.OnStarting(() =>
        {
            context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            context.Response.Headers.Pragma = "no-cache";
            context.Response.Headers.Expires = "0";
            context.Response.Headers.Remove("ETag");
            context.Response.Headers.Remove("Last-Modified");
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["Referrer-Policy"] = "strict-origin-when-cross-origin";
            return Task.CompletedTask;
        });
    }
    await next();
});

// Forwarded headers run first, so the HTTPS redirect, the rate-limit partitions and the auth
// checks see the client's address and scheme rather than the proxy's.
app.UseForwardedHeaders();
// Redirection to HTTPS happens only in production, so other environments can serve plain HTTP.
if (app.Environment.IsProduction())
    app.UseHttpsRedirection();
app.UseResponseCompression();

// These headers are set before later middleware runs, so they are on every response unless
// something downstream overwrites them. Paths that contain /video/ skip the
// content-security-policy header.
app.Use(async (context, next) =>
{
    context.Response.Headers["Strict-Transport-Security"] = "max-age=31536000; includeSubDomains";
    context.Response.Headers["X-Content-Type-Options"] = "nosniff";
    context.Response.Headers["X-Frame-Options"] = "DENY";
    context.Response.Headers["Referrer-Policy"] = "strict-origin-when-cross-origin";
    context.Response.Headers["Permissions-Policy"] = "camera=(), microphone=(), geolocation=()";
    var isVideoProxy = context.Request.Path.Value?.Contains("/video/") == true;
    if (!isVideoProxy)
    {
        context.Response.Headers["X-Content-Security-Policy"] = "default-src 'self'; script-src 'self' 'unsafe-inline' 'unsafe-eval' https://js.stripe.com https://cdn.tailwindcss.com https://cdn.jsdelivr.net https://unpkg.com; style-src 'self'; connect-src 'self' https://cdn.jsdelivr.net; font-src 'self'; img-src 'self' data:; media-src 'self' https://www.youtube.com blob:; worker-src 'self' blob:; wasm-src 'unsafe-eval'; frame-ancestors 'none'; base-uri 'self'; form-action 'self'; object-src 'none'";
    }
    await next();
});

// The rate limiter comes after forwarded headers so it partitions by client IP, and before static
// files so file requests count against the global limit too.
app.UseRateLimiter();

app.UseDefaultFiles();

// Cache headers are chosen by the file's physical path. Framework files and the boot manifest are
// never cached. CSS, JS and font files also lose ETag and Last-Modified, so browsers refetch them
// in full.
app.UseStaticFiles(new StaticFileOptions
{
    OnPrepareResponse = ctx =>
    {
        var path = ctx.File.PhysicalPath ?? string.Empty;
        if (path.Contains("blazor.boot.json", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("_framework", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            ctx.Context.Response.Headers.Pragma = "no-cache";
        }
        else if (path.Contains("/css/", StringComparison.OrdinalIgnoreCase) ||
                 path.Contains("/js/", StringComparison.OrdinalIgnoreCase) ||
                 path.Contains("/fonts/", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            ctx.Context.Response.Headers.Pragma = "no-cache";
            ctx.Context.Response.Headers.Expires = "0";
            ctx.Context.Response.Headers.Remove("ETag");
            ctx.Context.Response.Headers.Remove("Last-Modified");
        }
    }
});

app.UseAuthentication();
// Unauthenticated requests pass straight through and authorization decides later. A request that
// carries a valid token for an inactive or unknown account gets 401 here, even on public endpoints
// such as /api/health.
app.Use(async (context, next) =>
{
    var user = context.User;
    if (user.Identity?.IsAuthenticated != true)
    {
        await next();
        return;
    }

    var active = false;
    var shopClaim = user.FindFirst("shopId")?.Value;
    var tokenUserId = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;
    var tokenEmail = user.FindFirst(ClaimTypes.Email)?.Value;
    // The shop scope comes from the shopId claim, or null when that claim is missing or is not a
    // GUID. It covers only the checking queries and ends before the next middleware runs.
    using (ShopScope.Begin(Guid.TryParse(shopClaim, out var tid) ? tid : (Guid?)null))
    {
        try
        {
            var settings = context.RequestServices.GetRequiredService<ILanverexSettings>();
            await using var conn = new NpgsqlConnection(settings.ConnectionString);
            await conn.OpenAsync();
            // A row matches by user id or by case-insensitive email. ORDER BY is_active DESC lets
            // an active row win: if the id matches an inactive row and the email an active one,
            // the active row is returned.
            await using var cmd = new NpgsqlCommand(
                """
                SELECT is_active, id, email
                FROM users
                WHERE ($1::uuid IS NOT NULL AND id = $1) OR ($2::text IS NOT NULL AND lower(email) = lower($2))
                ORDER BY is_active DESC
                LIMIT 1
                """, conn);
            // A claim that is missing, or an id that is not a GUID, is sent as NULL, which turns
            // its half of the WHERE clause false.
            cmd.Parameters.AddWithValue(tokenUserId is not null && Guid.TryParse(tokenUserId, out var refreshUserId) ? refreshUserId : DBNull.Value);
            cmd.Parameters.AddWithValue(tokenEmail is not null ? tokenEmail : DBNull.Value);
            await using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                active = reader.GetBoolean(0);
                var userId = reader.GetGuid(1);
                // The reader is closed before the second command because the same connection is
                // reused.
                await reader.CloseAsync();
                // For an admin token, the database role is checked again: unless the user is still
                // an active Admin, the count is 0 and the request is refused.
                if (active && user.IsInRole(UserRole.Admin.ToString()))
                {
                    await using var roleCmd = new NpgsqlCommand(
                        "SELECT count(*) FROM users WHERE id = $1 AND role = $2 AND is_active = true", conn);
                    roleCmd.Parameters.AddWithValue(userId);
                    roleCmd.Parameters.AddWithValue(UserRole.Admin);
                    var currentRoles = Convert.ToInt32(await roleCmd.ExecuteScalarAsync());
                    active = currentRoles > 0;
                }

                if (active)
                {
                    var userRepo = context.RequestServices.GetRequiredService<IUserRepository>();
                    // An active user also needs a valid device binding for the value in the
                    // X-Lanverex-Password-Change-Key header. Last-seen is updated only once every
                    // check has passed.
                    if (!await userRepo.HasValidDeviceBindingAsync(userId, context.Request.Headers["X-Lanverex-Password-Change-Key"]))
                        active = false;
                    if (active)
                        await userRepo.TouchLastSeenAsync(userId);
                }
            }
        }
        catch (Exception)
        {
            // Any exception, including a failed connection or query, leaves active false, and the
            // request ends with 401.
            active = false;
        }
    }

    // When no row matched, active is still false. The response ends with 401 here, and no later
    // middleware or endpoint runs.
    if (!active)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    await next();
});
app.UseAuthorization();
// These endpoints are outside the groups, so no authorization policy applies. The setup pages
// render and accept submissions by the GUID in the route.
app.MapGet("/api/health", () => Results.Ok(new { message = "Lanverex running" }));
app.MapGet("/api/setup/{id:guid}", (Guid id) => Results.Content(SetupPageEndpoints.Render(id), "text/html"));
app.MapPost("/api/setup/{id:guid}", (Guid id, HttpRequest request, [FromServices] ILanverexSettings settings) =>
    SetupPageEndpoints.ApplyAsync(id, request, settings));
app.MapPost("/api/setup/{id:guid}/translate", (
    Guid id,
    SetupPageEndpoints.TranslateRequest request,
    [FromServices] ILanverexSettings settings,
    [FromServices] ICountryCatalogRepository countries,
    [FromServices] AiService aiService) => SetupPageEndpoints.TranslateAsync(id, request, settings, countries, aiService));

// Every endpoint in this group needs an authenticated user and is also limited by the per-IP Api
// policy.
var authGroup = app.MapGroup("/api")
    .RequireAuthorization()
    .RequireRateLimiting(RateLimitPolicies.Api);

authGroup.MapEntraEndpoints();
authGroup.MapCustomerEndpoints();
authGroup.MapQuoteEndpoints();
authGroup.MapAppointmentEndpoints();
authGroup.MapInventoryMovementEndpoints();
authGroup.MapSupplierOrderEndpoints();
authGroup.MapAsyncJobEndpoints();
authGroup.MapAuditEndpoints();
authGroup.MapSupportEndpoints();
authGroup.MapNotificationEndpoints();
authGroup.MapPaymentProviderEndpoints();
authGroup.MapCountryEndpoints();
authGroup.MapProductEndpoints();
authGroup.MapWorkOrderEndpoints();
authGroup.MapSaleEndpoints();
authGroup.MapCashSessionEndpoints();
authGroup.MapInventoryEndpoints();
authGroup.MapVerifactuEndpoints();
authGroup.MapPosEndpoints();
authGroup.MapStripeProviderEndpoints();
authGroup.MapUserEndpoints();
authGroup.MapReconciliationEndpoints();
authGroup.MapRefundEndpoints();
authGroup.MapSettingsEndpoints();
authGroup.MapAiEndpoints();
authGroup.MapHardwareEndpoints();
authGroup.MapPeripheralEndpoints();
authGroup.MapPrintEndpoints();
authGroup.MapPrinterIoEndpoints();
authGroup.MapSearchEndpoints();
authGroup.MapSchedulerAdminEndpoints();
authGroup.MapSalesPipelineEndpoints();
authGroup.MapGoodsReceiptEndpoints();
authGroup.MapPosShortcutEndpoints();

// The same /api prefix, but only the AdminOnly role policy lets a request through.
var licenseGroup = app.MapGroup("/api")
    .RequireAuthorization("AdminOnly")
    .RequireRateLimiting(RateLimitPolicies.Api);

licenseGroup.MapPost("/license/ingest",
    (Lanverex.Contracts.LoadLicenseTokenRequest r, HttpContext ctx, ClaimsPrincipal user, ActorResolver a, IUserRepository users, LicenseService licenses, CancellationToken ct) =>
        LicenseEndpoints.Ingest(r, ctx, user, a, users, licenses, ct));

licenseGroup.MapPost("/license/activate-handshake",
    (System.Security.Claims.ClaimsPrincipal u,
     ActorResolver a,
     IUserRepository users,
     LicenseService licenses,
     TerminalAdmission terminals,
     BrandPackageInstaller brands,
     CancellationToken ct)
        => LicenseEndpoints.ActivateHandshake(u, a, users, licenses, terminals, brands, ct));
// The caller must be a registered admin, and a license must exist and must not be Expired, Invalid
// or Missing. An import that returns null means no embedded brand package, which throws
// InvalidOperationException.
licenseGroup.MapPost("/license/apply-brand-package",
    async (System.Security.Claims.ClaimsPrincipal u,
     ActorResolver a,
     IUserRepository users,
     LicenseService licenses,
     IBrandProvider brand,
     CancellationToken ct) =>
    {
        var (userId, actor, _) = await a.RequireActorAsync(u);
        await DevicePasswordGuard.RequireRegisteredAdminAsync(u, users, actor, userId, ct);
        var current = await licenses.GetCurrentAsync(ct)
                      ?? throw new UnauthorizedAccessException("Activate a valid license first");
        var state = LicenseStateMapper.Derive(current.SignatureValid, current.ExpiresAt, DateTimeOffset.UtcNow);
        if (state is LicenseState.Expired or LicenseState.Invalid or LicenseState.Missing)
            throw new UnauthorizedAccessException("Renew the license to install the brand package");
        var imported = await brand.ImportEmbeddedAsync(ct);
        if (imported is null)
            throw new InvalidOperationException("This build does not include a brand package");
        return Results.Ok(new
        {
            brand.DisplayName,
            brand.CompanyName,
            brand.SupportEmail,
            brand.AccentPrimaryColor,
            Imported = true
        });
    });

// Cloud backup status and object listing resolve the actor before the backup service is called.
licenseGroup.MapGet("/backup/cloud", async (
        System.Security.Claims.ClaimsPrincipal u,
        ActorResolver a,
        IUserRepository users,
        CloudBackupService cloud,
        CancellationToken ct) =>
{
    await a.RequireActorAsync(u);
    return await cloud.GetStatusAsync(ct);
});

licenseGroup.MapGet("/backup/cloud/objects", async (
        System.Security.Claims.ClaimsPrincipal u,
        ActorResolver a,
        IUserRepository users,
        CloudBackupService cloud,
        CancellationToken ct) =>
{
    await a.RequireActorAsync(u);
    return await cloud.ListObjectsAsync(ct);
});

// The license status is open to anonymous callers, and authentication is passed on to the service.
// On any exception it still answers 200 with an Invalid status, the shop name and the exception
// message.
app.MapGet("/api/license/status", async (
    ClaimsPrincipal user,
    [FromServices] ILanverexSettings settings,
    [FromServices] LicenseService licenses,
    [FromServices] IOptions<LicenseOptions> licenseOptions,
    CancellationToken ct) =>
{
    try
    {
        var status = await licenses.GetStatusAsync(user.Identity?.IsAuthenticated == true, ct);
        return Results.Ok(status);
    }
    catch (Exception ex)
    {
        return Results.Ok(new LicenseStatusDto(LicenseState.Invalid, settings.ShopName, null, 0, false, ex.Message, licenseOptions.Value.LifetimePolicy));
    }
});

// The webhook is outside every group and opts out of rate limiting. It uses the secret and payment
// link read at startup.
app.MapPost("/api/stripe/webhook", async (HttpRequest request, [FromServices] ILanverexSettings settings, [FromServices] ILanverexPaths paths, [FromServices] IUserRepository users) =>
{
    return await StripeWebhookEndpoints.ProcessAsync(request, settings, paths, users, stripeWebhookSecret, stripePaymentLink);
}).DisableRateLimiting();

// Added to authGroup, so these endpoints carry the same authorization and Api rate limit as the
// ones above.
authGroup.MapUserManagementEndpoints();

// These migrations run on every start, before the installer branch and before any request is
// served.
await LanverexInstallerStateMigrator.MigrateAsync(builder.Configuration);
await StartupMigration.RunAsync(LanverexConnectionResolver.ResolveServer(builder.Configuration), builder.Configuration);
await UserPasswordPolicyMigration.RunAsync(LanverexConnectionResolver.ResolveRootAsync(builder.Configuration));

// Installer mode never starts the web server. It builds a separate provider from the same service
// registrations, with scope validation off, and returns a process exit code.
if (LanverexModuleInstaller.HasInstallerRequest(args))
{
    // On Windows the executable path is passed. Elsewhere the server assembly's file location is
    // used.
    var installerConfig = LanverexModuleInstaller.CreateConfiguration(args, OperatingSystem.IsWindows() ? Environment.ProcessPath : typeof(ActorResolver).Assembly.Location!);
    await using var installerProvider = builder.Services.BuildServiceProvider(validateScopes: false);
    using var installerScope = installerProvider.CreateScope();
    AppOperationLock? installerOperationLock = null;
    var operationState = installerScope.ServiceProvider.GetRequiredService<IAppOperationStateProvider>();
    try
    {
        Log.Information("Preparing server during installer handoff");
        // Service mode takes an Update lock, and any other handoff takes an InstallerHandoff lock,
        // each for up to 30 minutes. A null lock means another operation holds it, and the process
        // exits with 1.
        installerOperationLock = await operationState.TryEnterAsync(
            installerConfig.ServiceMode ? OperationLockMode.Update : OperationLockMode.InstallerHandoff,
            TimeSpan.FromMinutes(30));
        if (installerOperationLock is null)
        {
            Log.Error("Another Lanverex server operation is still active.");
            return 1;
        }
        // The order matters: the database port is checked, the schema migrated and admin device
        // bindings backfilled before the module installer runs against the database.
        await installerScope.ServiceProvider.ValidateRepackDatabasePortAsync();
        await installerScope.ServiceProvider.GetRequiredService<IDatabaseSchemaMigrator>().MigrateAsync();
        await installerScope.ServiceProvider.GetRequiredRuntimeService<IUserRepository>().BackfillAdminDeviceBindingsAsync();

        var installer = installerScope.ServiceProvider.GetRequiredService<LanverexModuleInstaller>();
        var result = await installer.InstallAsync(installerConfig);
        // The lock's path is recorded as the configuration snapshot in the result, which is
        // printed to stdout as indented JSON.
        result = result with
        {
            ConfigurationSnapshotPath = installerOperationLock.Path,
            PendingConfigurationFinalization = "after installer handoff"
        };
        Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        return 0;
    }
    catch (Exception ex)
    {
        Log.Error(ex, "Server prepared before installer handoff failed");
        return 1;
    }
    finally
    {
        // The lock is released on success and on failure, after the exit code has been chosen.
        installerOperationLock?.Release();
    }
}

// The drain endpoints are mapped on the app and not in a group, so no group authorization or Api
// policy applies. Only the global limiter and the handlers' own actor checks apply.
app.MapPost("/api/operations/drain", (
    ClaimsPrincipal user,
    [FromServices] ActorResolver actorResolver,
    [FromServices] IUserRepository users,
    [FromServices] BackupCoordinator backups,
    [FromServices] IAppOperationStateProvider operationState,
    [FromServices] IAsyncJobRepository jobs) => AdminOperationEndpoints.DrainAsync(user, actorResolver, users, backups, operationState, jobs));

app.MapPost("/api/operations/abort-drain/{drainId:guid}", (
    Guid drainId,
    ClaimsPrincipal user,
    [FromServices] ActorResolver actorResolver,
    [FromServices] IUserRepository users,
    [FromServices] IAppOperationStateProvider operationState) => AdminOperationEndpoints.AbortDrainAsync(drainId, user, actorResolver, users, operationState));

// On any OS other than Windows the bind URL must come from the environment, or startup stops. It
// is added to the listen URLs only on Linux.
var resolvedBindUrl = Environment.GetEnvironmentVariable("LANVEREX_BIND_URL");
if (!OperatingSystem.IsWindows() && string.IsNullOrWhiteSpace(resolvedBindUrl))
    throw new InvalidOperationException("LANVEREX_BIND_URL must be set by lanverex.target from the operator's APP_PORT in server.env before startup.");

if (OperatingSystem.IsLinux())
    app.Urls.Add(resolvedBindUrl!);

// RunAsync returns only when the host shuts down, and the process then exits with 0.
await app.RunAsync();
return 0;
