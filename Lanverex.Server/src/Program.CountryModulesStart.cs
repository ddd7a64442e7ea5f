/*
 * Boots the web server as a Windows service. It configures Serilog, makes sure a JWT signing key
 * exists, and registers authentication, persistence, country-module, realtime sales, notification,
 * backup and tunnel services, along with Kestrel TLS and throughput limits. After the app is
 * built, it records the bound HTTP port, runs database migrations and seeds country-module assets,
 * all before the server starts listening. The middleware then adds security and cache headers,
 * CSRF, CORS, static files, auth and the mapped endpoints. Once the host has started, the tunnel
 * client is started and checked, and the process exits with code 1 if that check fails.
 */
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Lanverex.Server.Auth;
using Lanverex.Server.Components;
using Lanverex.Server.Endpoints;
using Lanverex.Server.Hosting;
using Lanverex.Tunnel;
using Lanverex.UI.Security;
using Lanverex.Server.RealtimeSales;
using Lanverex.Server.Tunnel;
using Lanverex.Translations;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Sales;
using Lanverex.Countries;
using Lanverex.Domain;
using Lanverex.Infrastructure.Persistence;
using Lanverex.Licensing;
using Microsoft.Extensions.Options;
using Npgsql;
using Serilog;

// Default UI culture for CurrentCultureString18n.T* when not in culture mode.
CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-GB");

// The logger is built from appsettings.json before the host exists, so host configuration is not
// available yet; AddJsonFile without the optional flag throws if the file is missing. Daily
// rolling with a limit of 14 keeps about two weeks of log files.
Log.Logger = new LoggerConfiguration()
    .ReadFrom.Configuration(new ConfigurationBuilder().AddJsonFile("appsettings.json").Build())
    .Enrich.FromLogContext()
    .WriteTo.Console()
    .WriteTo.File(ServerPaths.LogsPath, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
    .CreateLogger();

// Content and web roots come from ServerPaths rather than from the process's working directory.
var opts = new WebApplicationOptions
{
    Args = args,
    ContentRootPath = ServerPaths.ContentRoot,
    WebRootPath = ServerPaths.WebRoot
};
var builder = WebApplication.CreateBuilder(opts);
builder.Host.UseSerilog();
// UseWindowsService only changes behaviour when the process actually runs under the service
// control manager; from a console it does nothing.
builder.Host.UseWindowsService(options => options.ServiceName = "Privora Caja");

builder.Services.AddRazorComponents().AddInteractiveServerComponents();

// Authentication + remote-access session cookie.
if (string.IsNullOrWhiteSpace(builder.Configuration["Jwt:Key"]))
{
    // Produces 32 random bytes encoded as a 44-character base64 string.
    var generated = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    // The comment language follows the installed OS UI culture: any name starting with "es", such
    // as "es-MX", picks the Spanish comment, and every other name picks en-GB.
    var cookieCulture = CultureInfo.InstalledUICulture;
    var keyComment = cookieCulture.Name.StartsWith("es", StringComparison.OrdinalIgnoreCase)
        ? ConfigurationKeyComments.Es
        : ConfigurationKeyComments.EnGb;
    // The key is written back to the settings file so the same key is used after a restart and
    // tokens signed with it keep validating. It is also set in memory because configuration was
    // already loaded before the file changed.
    AppSettingsJwtKeyEnsurer.Ensure(ServerPaths.AppSettingsFile, generated, keyComment);
    builder.Configuration["Jwt:Key"] = generated;
}
// Runs after the block above, so Jwt:Key is always set by the time authentication is registered.
LanverexAuthentication.AddServer(builder);

builder.Services.AddScoped<IRequestOrigin, RequestOrigin>();
builder.Services.AddSingleton<SessionRegistry>();
builder.Services.AddSingleton<GlobalKickService>();
builder.Services.AddSingleton<PinResetService>();
builder.Services.AddSingleton<ServerControlService>();
// Persisting the keys under the content root means data protected before a restart can still be
// unprotected after it.
var dpKeysDir = new DirectoryInfo(Path.Combine(builder.Environment.ContentRootPath, "data", "dataprotection-keys"));
builder.Services.AddDataProtection().PersistKeysToFileSystem(dpKeysDir);
builder.Services.AddSingleton<DeviceTokenVerifier>();
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<RemoteAccessStore>();
builder.Services.AddScoped<ActorResolver>();

// A missing Licensing section yields default options instead of null. The values are read once
// here, so later edits to the section do not reach the verifier.
var licensing = builder.Configuration.GetSection("Licensing").Get<LicensingOptions>() ?? new LicensingOptions();
builder.Services.AddSingleton<ILicenseVerifier>(_ => new LicenseVerifier(licensing));
builder.Services.Configure<ServerOptions>(builder.Configuration.GetSection("Server"));

// ValidateOnStart makes the bound options validate when the host starts rather than on first use.
builder.Services
    .AddOptions<FingerprintCheckOptions>()
    .Bind(builder.Configuration.GetSection("Licensing:FingerprintCheck"))
    .ValidateOnStart();

// TunnelClient is a singleton, so it receives RemoteAccessStore.Current as it stands when the
// client is first resolved.
builder.Services.AddSingleton(s =>
{
    var store = s.GetRequiredService<RemoteAccessStore>();
    var config = s.GetRequiredService<IConfiguration>();
    var env = s.GetRequiredService<IWebHostEnvironment>();
    return new TunnelClient(store.Current, config, env.ContentRootPath);
});

// Without this connection string startup stops with an exception before any services are built.
var connectionString = builder.Configuration.GetConnectionString("Lanverex")
    ?? throw new InvalidOperationException("Falta la cadena de conexión 'Lanverex'.");
// An absent or malformed GUID falls back to TenantOptions.DefaultTenantId. The same value feeds
// both TenantOptions and persistence, so the two always agree.
var tenantId = Guid.TryParse(builder.Configuration["Lanverex:TenantId"], out var parsedTenant)
    ? parsedTenant
    : TenantOptions.DefaultTenantId;

builder.Services.Configure<TenantOptions>(options =>
{
    options.TenantId = tenantId;
    // For example, "5" gives 5, while "abc" or an absent key gives
    // TenantOptions.DefaultDefaultCashGradeCount.
    options.DefaultCashGradeCount = int.TryParse(
        builder.Configuration["Lanverex:DefaultCashGradeCount"],
        out var parsedDefaultCashGradeCount)
        ? parsedDefaultCashGradeCount
        : TenantOptions.DefaultDefaultCashGradeCount;
});
// An absent key reads as false; the value is only checked once the host has started.
var multiInstanceConfigured = builder.Configuration.GetValue<bool>("Lanverex:MultiInstance");

builder.Services.AddLanverexApplication();
builder.Services.AddLanverexPersistence(connectionString, defaultTenantId: tenantId);

builder.Services.AddSingleton<ICountryModuleCatalog>(_ => CountryModuleCatalogFactory.CreateDefault());
builder.Services.AddSingleton<CountryModuleRegistry>();
builder.Services.AddLanverexCountries();
builder.Services.AddScoped(typeof(IManualArticleService<>), typeof(ManualArticleService<>));
builder.Services.AddSingleton<InventoryOperationMode>();

builder.Services.AddSingleton<ISalesRealtimeNotifier, SalesRealtimeNotifier>();
// One SalesRealtimeHub instance backs both notifier interfaces, so calls through either one reach
// the same hub state.
builder.Services.AddSingleton<SalesRealtimeHub>();
builder.Services.AddSingleton<ILocalRegistrationNotifier>(sp => sp.GetRequiredService<SalesRealtimeHub>());
builder.Services.AddSingleton<IClusterUpdateNotifier>(sp => sp.GetRequiredService<SalesRealtimeHub>());
builder.Services.AddHostedService<SalesRealtimeBackgroundService>();
builder.Services.Configure<NotificationQueueOptions>(
    builder.Configuration.GetSection(NotificationQueueOptions.SectionName));
builder.Services.Configure<SmtpDeliveryOptions>(
    builder.Configuration.GetSection(SmtpDeliveryOptions.SectionName));
builder.Services.AddSingleton<INotificationQueueStore, NotificationQueueStore>();
builder.Services.AddSingleton<SmtpAlertEmailService>();
builder.Services.AddSingleton<SmtpEmailSender>();
builder.Services.AddHostedService<NotificationQueueBackgroundService>();
builder.Services.AddSingleton<AlertsStore>();
builder.Services.AddHostedService<LocalBackupScheduleHostedService>();

// Brotli is registered before gzip, so it is chosen when a client accepts both equally.
builder.Services.AddResponseCompression(options =>
{
    options.EnableForHttps = true;
    options.Providers.Add<BrotliCompressionProvider>();
    options.Providers.Add<GzipCompressionProvider>();
});

builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Rejected requests get 429 with Retry-After set to 60 seconds, matching the one-minute
    // window, and a localized short message as the body.
    options.OnRejected = async (context, cancellationToken) =>
    {
        context.HttpContext.Response.Headers.RetryAfter = "60";
        await context.HttpContext.Response.WriteAsync(
            context.HttpContext.ResolveLanverexText(EnGbCurrentCultureIdString18n.AuthLoginRateLimitedRetryShort),
            cancellationToken);
    };
    // Ten permits per fixed one-minute window with no queue means the 11th request in the same
    // minute is rejected immediately. This applies only to endpoints that use this policy name.
    options.AddFixedWindowLimiter(RateLimitPolicies.LoginAndSignup, rateLimiter =>
    {
        rateLimiter.PermitLimit = 10;
        rateLimiter.Window = TimeSpan.FromMinutes(1);
        rateLimiter.QueueLimit = 0;
        rateLimiter.QueueProcessingOrder = QueueProcessingOrder.OldestFirst;
    });
});

var allowedOriginsRaw = builder.Configuration["Lanverex:AllowedOrigins"];
if (!string.IsNullOrWhiteSpace(allowedOriginsRaw))
{
    // Empty entries are dropped and the rest are trimmed, so a trailing comma or spaces around
    // origins add nothing. When the key is blank, no CORS policy is registered at all.
    var allowedOrigins = allowedOriginsRaw
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    builder.Services.AddCors(options =>
    {
        options.AddPolicy("Prod", policy =>
        {
            policy.WithOrigins(allowedOrigins).AllowAnyHeader().AllowAnyMethod();
        });
    });
}

builder.WebHost.ConfigureKestrel(options =>
{
    var normalKestrel = builder.Configuration.GetSection("Kestrel:Normal:Certificate");
    // A store thumbprint takes precedence; the PFX path and password are read only when no
    // thumbprint is set.
    var thumbprint = normalKestrel.GetSection("Store")["Thumbprint"];
    if (!string.IsNullOrWhiteSpace(thumbprint))
    {
        options.ConfigureHttpsDefaults(https =>
        {
            // The selector runs on each TLS handshake, opening the LocalMachine "My" store each
            // time, and returns the first thumbprint match or null when none is found.
            https.ServerCertificateSelector = (_, _) =>
            {
                using var store = new X509Store("My", StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                var certs = store.Certificates.Find(
                    X509FindType.FindByThumbprint, thumbprint, validOnly: false);
                return certs.Count > 0 ? certs[0] : null;
            };
        });
    }
    else
    {
        var pfxPath = normalKestrel["Path"];
        var pfxPassword = normalKestrel["Password"];
        if (!string.IsNullOrWhiteSpace(pfxPath))
        {
            // Unlike the store selector, the PFX file is loaded once, when Kestrel applies its
            // HTTPS defaults.
            options.ConfigureHttpsDefaults(https =>
            {
                https.ServerCertificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader
                    .LoadPkcs12FromFile(pfxPath, pfxPassword);
            });
        }
    }

    options.AddServerHeader = false;
    // A client sending a request body, or reading a response, slower than 100 bytes per second
    // after a 10-second grace period has its connection aborted.
    options.Limits.MinRequestBodyDataRate = new MinDataRate(bytesPerSecond: 100, gracePeriod: TimeSpan.FromSeconds(10));
    options.Limits.MinResponseDataRate = new MinDataRate(bytesPerSecond: 100, gracePeriod: TimeSpan.FromSeconds(10));
});

var app = builder.Build();
// Resolved after Build so the port reflects the final, merged configuration.
ServerRuntime.HttpPort = HttpPortResolver.ResolveBoundHttpPort(app.Configuration, builder.Configuration);

// Migrations are awaited before seeding and before the app starts listening.
await ContextMigration.ApplyAsync(app.Services);

// The seeder needs scoped services, so a scope is created and disposed once seeding finishes.
using (var seedScope = app.Services.CreateScope())
{
    var mediaOptions = new SaleMediaOptions
    {
        RootDirectory = builder.Configuration["Sales:RootDirectory"] ?? @"C:\lanverex\sales"
    };
    await new CountryModuleAssetSeeder(mediaOptions).SeedAsync(seedScope.ServiceProvider);
}

var useForwardedHeaders = builder.Configuration.GetValue<bool>("Lanverex:UseForwardedHeaders");
if (useForwardedHeaders)
{
    // Only X-Forwarded-For is honoured, so the client address is replaced while the scheme and
    // host are not.
    app.UseForwardedHeaders(new ForwardedHeadersOptions
    {
        ForwardedHeaders = ForwardedHeaders.XForwardedFor
    });
}

app.UseCountryModuleTranslations();
AssemblyTranslationSources.Configure();

// In Development, compression, the error page, HTTPS redirection and HSTS are all skipped.
if (!app.Environment.IsDevelopment())
{
    app.UseResponseCompression();

    app.UseExceptionHandler("/Error");
    app.UseHttpsRedirection();
    app.UseHsts();
}

// Headers are set before next() so they are in place before any part of the response is sent.
app.Use(async (context, next) =>
{
    context.Response.Headers.XFrameOptions = "DENY";
    context.Response.Headers.XContentTypeOptions = "nosniff";
    context.Response.Headers["Referrer-Policy"] = "strict-origin-when-cross-origin";
    context.Response.Headers.ContentSecurityPolicy =
        "frame-ancestors 'none'; object-src 'none'; base-uri 'self'; " +
        "script-src 'self' 'unsafe-inline' cdn.jsdelivr.net unpkg.com; " +
        "style-src 'self' 'unsafe-inline' cdn.jsdelivr.net unpkg.com; " +
        "font-src 'self' cdn.jsdelivr.net unpkg.com data:; " +
        "connect-src 'self' wss: ws: cdn.jsdelivr.net unpkg.com; img-src 'self' data:;";
    context.Response.Headers["Permissions-Policy"] =
        "accelerometer=(), camera=(), geolocation=(), gyroscope=(), " +
        "magnetometer=(), microphone=(), payment=(), usb=()";
    if (context.Request.IsHttps)
    {
        // HSTS of 31536000 seconds (one year) is added only on HTTPS requests, since browsers
        // ignore it over plain HTTP.
        context.Response.Headers.StrictTransportSecurity = "max-age=31536000; includeSubDomains";
    }

    var path = context.Request.Path;
    // For example, a file under /_framework or /app.css may be cached for 300 seconds (five
    // minutes) and must then be revalidated, while every other path, including API responses, is
    // marked no-store.
    context.Response.Headers.CacheControl = path.StartsWithSegments("/_framework")
                                         || path.StartsWithSegments("/app.css")
        ? "public, max-age=300, must-revalidate"
        : "no-store";
    await next();
});
// CORS allows cross-origin reads/POSTs; cookie csrf blocks forged writes without the matching X-CSRF-TOKEN header.
app.UseCsrfProtection();
app.UseLanverexCors("/api/version", "/api/license/fingerprint");
app.UseStaticFiles();
app.UseAntiforgery();
app.UseAuthentication();
app.UseAuthorization();
app.MapVersionEndpoints();
app.MapAppUpdateEndpoints();
app.MapManualArticleEndpoints();
app.MapCultureEndpoints();
app.MapLicenseEndpoints();
app.MapAlertEndpoints();
app.UseRateLimiter();
app.MapBackupEndpoints();
app.MapRemoteAccessEndpoints();
app.MapLocalBackupEndpoints();
app.UseRequestLocalization();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.MapDynamoContainerEndpoints();

// Runs once the host has started listening, so checks that fail here shut down an already running
// server.
app.Lifetime.ApplicationStarted.Register(async () =>
{
    var clients = app.Services.GetServices<TunnelClient>().ToList();

    // Multi-instance mode without a tunnel client disposes the app and exits with code 1 instead
    // of running as a single instance.
    if (multiInstanceConfigured && clients.Count == 0)
    {
        Log.Fatal(new InvalidOperationException(
            "Lanverex:MultiInstance=true was set but no TunnelClient is registered; failing fast rather than starting as single-instance."),
            "Lanverex:MultiInstance=true was set but no TunnelClient is registered; failing fast rather than starting as single-instance.");
        await app.DisposeAsync();
        Environment.Exit(1);
        return;
    }

    // With no tunnel client and multi-instance off, the server simply keeps running without a
    // tunnel.
    if (clients.Count == 0)
    {
        return;
    }

    var tunnel = clients[0];
    await tunnel.EnsureRunningAsync();
    // The tunnel process counts as failed in two distinct ways: missing right after launch, or
    // still missing when the verification window ends. Both dispose the app and exit with code 1.
    if (tunnel.ExpectedProcessMissing)
    {
        Log.Fatal(new InvalidOperationException(
            $"Remote access tunnel process '{RemoteAccessDefaults.ExpectedTunnelProcessName}' did not start or is missing after launch."),
            "[tunnel] startup verification failed");
        await app.DisposeAsync();
        Environment.Exit(1);
        return;
    }
    if (tunnel.ExpectedProcessMissingAfterVerificationWindow)
    {
        Log.Fatal(new InvalidOperationException(
            $"Remote access tunnel process '{RemoteAccessDefaults.ExpectedTunnelProcessName}' is missing after launch and verification did not complete within the configured window."),
            "[tunnel] startup verification failed");
        await app.DisposeAsync();
        Environment.Exit(1);
    }
});

// Blocks until the host shuts down.
app.Run();

// Required so WebApplicationFactory<Lanverex.Server.Program> can boot the server in process for
// the force-fingerprint e2e scenario.
public partial class Program;
