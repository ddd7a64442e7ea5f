using Lanverex.Hardware;
using Lanverex.Server;
using Lanverex.Server.Admin;
using Lanverex.Server.Api;
using Lanverex.Server.Auth;
using Lanverex.Server.Partners;
using Lanverex.Server.Retail;
using Lanverex.Tunnel;
using Serilog;
using Serilog.Events;

var builder = WebApplication.CreateBuilder(args);

// Windows Service host — run under the VM's SYSTEM account (the
// installer does `sc.exe create` with binPath=…\Lanverex.Server.exe). No-op
// when launched from a shell, so local dev is unaffected. Must run BEFORE
// UseSerilog/CreateBootstrapLogger so the logger captures the service's
// working directory (ProgramData\Lanverex).
builder.Host.UseWindowsService();

// File logging: logs must be available without a debugger attached, so
// this instance can be debugged / maintained alone. Every exception is
// captured via UseExceptionHandler below; networking events (fiscal emit
// outcomes, SPTV link state) are logged explicitly. When running under
// Windows Service the working directory is %SystemRoot%\System32 — fall
// back to ProgramData\Lanverex if the Logs folder isn't writable at the
// primary path.
//
// The bootstrap (pre-host) logger below covers config / host startup
// exceptions before the host's Serilog config has loaded — what we need
// when the service can't start at all.
var logDir = DataTier.LogsDir();

// With shared: true, more than one process can append to the same file. Files roll daily and only
// the newest 30 are kept.
using var bootstrapLogger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
    .Enrich.FromLogContext()
    .Enrich.WithEnvironmentName()
    .WriteTo.Console()
    .WriteTo.File(
        path: Path.Combine(logDir, "bootstrap-.log"),
        rollingInterval: RollingInterval.Day,
        retainedFileCountLimit: 30,
        shared: true,
        outputTemplate:
            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
    .CreateBootstrapLogger();

// Static Log calls made before the host starts, including those from the exception handler, need a
// sink; UseSerilog below reconfigures this logger once host configuration is read.
Log.Logger = bootstrapLogger;

// CredentialStore picks the secrets driver at startup
// — DPAPI when running elevated, YAML otherwise. Command-line config (the
// installer's `--Database:Password=...` line) always wins so it keeps
// working unchanged.
var builderConfig = CredentialStore.AddLanverexSecrets(
    new ConfigurationManager().AddEnvironmentVariables("Lanverex_"));
DataTierBootstrap.ApplyTo(builderConfig);
// Later sources override earlier ones, so command-line arguments are added last to beat everything
// else in this manager.
builderConfig.AddCommandLine(args);
// This manager is chained after the builder's default sources, so its values override those
// defaults.
builder.Configuration.AddConfiguration(builderConfig);

builder.Host.UseSerilog((ctx, services, config) =>
{
    config
        .ReadFrom.Configuration(ctx.Configuration)
        .ReadFrom.Services(services)
        .Enrich.FromLogContext()
        .Enrich.WithEnvironmentName();
});

// Auth (JWT) — POS and web clients send "Authorization: Bearer <accessToken>"
// minted by /api/pos/login or /api/pos/refresh. The signing key is
// environment-specific (Jwt:SigningKey) and required outside Development.
builder.Services
    .AddAuthentication(LanverexAuth.Scheme)
    .AddJwtBearer(options => AuthFactory.ConfigureJwtBearer(options, builder.Configuration, builder.Environment));

builder.Services.AddAuthorization();
builder.Services.AddHttpContextAccessor();

builder.Services.AddLanverexServer(builder.Configuration, builder.Environment);
builder.Services.AddLanverexInfrastructure(builder.Configuration);
builder.Services.AddLanverexLicensing();
builder.Services.AddLanverexApplication();
builder.Services.AddLanverexCountries();
builder.Services.AddLanverexHardware();

// Partner → node mapping. During the RS-326 → PMOV transition the host
// machine runs both SPTV and (eventually) PMOV — the map tells us which
// host each partnerId is served from so a PMOV call when PMOV is dormant
// proxies to SPTV instead of dead-ending.
builder.Services.AddSingleton<PartnerNodeMap>(_ => PartnerNodeMap.Load(builder.Configuration));
builder.Services.AddSingleton<PartnerProxy>();

// FEL SPTV tunnel client switch. When Fel:Mode = SptvTunnel the
// server registers the outbound WSS client as a hosted background service
// and the FEL endpoints dispatch emissions through the tunnel instead of
// the local IFelAccessor. Default (Fel:Mode absent or Local) is a no-op so
// local dev / RS-300 single-VM mode is unaffected.
builder.Services.AddSptvTunnelClient();

builder.Services.AddOpenApi();

// CORS — permissive in Development for `ng serve` on localhost:4200;
// production is expected to sit behind the IIS gateway + UI host on the
// same origin, so cross-origin is unnecessary in prod.
builder.Services.AddCors(options =>
{
    options.AddDefaultPolicy(policy =>
    {
        if (builder.Environment.IsDevelopment())
        {
            policy.WithOrigins("http://localhost:4200")
                .AllowAnyMethod()
                .AllowAnyHeader()
                .AllowCredentials();
        }
        else
        {
            // Outside Development no origin is allowed, so every cross-origin browser request is
            // refused. Same-origin calls are unaffected.
            policy.SetIsOriginAllowed(_ => false);
        }
    });
});

var app = builder.Build();

// Forwarded-headers middleware MUST run before Session/Auth so the session
// key derivation, secure-cookie hints, and HTTPS redirect all see the real
// upstream scheme + host instead of the loopback URL Kestrel is bound to.
// We trust the loopback proxies we configure ourselves: KnownProxies covers
// the IIS ARR reverse proxy on this box (127.0.0.1 dual-stack) and
// KnownNetworks covers any network set in ForwardedHeaders:KnownNetworks.
// Anything else arriving on the wire (e.g. an external attacker hitting
// :8080 directly) is NOT trusted, so X-Forwarded-Host: attacker.example.com
// can't poison our URL construction.
var forwardedHeadersOptions = new Microsoft.AspNetCore.Builder.ForwardedHeadersOptions();
{
    var opts = forwardedHeadersOptions;
    opts.ForwardedHeaders =
        Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor
      | Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto
      | Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedHost;
    opts.KnownProxies.Add(System.Net.IPAddress.Loopback);
    opts.KnownProxies.Add(System.Net.IPAddress.IPv6Loopback);

    var section = builder.Configuration.GetSection("ForwardedHeaders:KnownNetworks");
    // A missing section yields an empty list, which leaves only the two loopback addresses
    // trusted. Entries that fail to parse as a network are skipped silently.
    var raw = section.Get<string[]>() ?? [];
    foreach (var r in raw)
    {
        if (System.Net.IPNetwork.TryParse(r, out var network))
            opts.KnownIPNetworks.Add(network);
    }

    // Production honours only the last forwarding hop, matching one proxy in front. Development
    // accepts a chain of up to four.
    if (app.Environment.IsDevelopment())
        opts.ForwardLimit = 4;
    else
        opts.ForwardLimit = 1;
}

// Install the global exception handler BEFORE any other middleware so
// unhandled exceptions in the request pipeline get captured first.
// Idempotent: also wires AppDomain.UnhandledException via ExceptionLogSetup.
ExceptionLogSetup.Install(logDir);

app.UseExceptionHandler(handler =>
{
    handler.Run(async context =>
    {
        var feature = context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>();
        var ex = feature?.Error;
        if (ex is not null)
        {
            try
            {
                // HelpLink is only filled when empty, carrying the trace id into the detailed
                // body. A failure here is swallowed so the logging below still runs.
                ex.HelpLink ??= context.Request.HttpContext.TraceIdentifier;
            }
            catch { }
            Log.ForContext("UnhandledPath", context.Request.Path.ToString())
                .ForContext("UnhandledMethod", context.Request.Method)
                .ForContext("UnhandledTraceId", context.TraceIdentifier)
                .Error(ex, "HTTP {Method} {Path} → 500 (trace {TraceId})",
                    context.Request.Method, context.Request.Path, context.TraceIdentifier);
            await ExceptionLogSetup.WriteDetailedBody(context, ex, StatusCodes.Status500InternalServerError);
            return;
        }
        // This path runs when the handler executes without an exception feature. A synthetic
        // exception keeps the 500 body in the same shape.
        Log.ForContext("UnhandledPath", context.Request.Path.ToString())
            .Error("HTTP {Method} {Path} → 500 (no exception feature, trace {TraceId})",
                context.Request.Method, context.Request.Path, context.TraceIdentifier);
        await ExceptionLogSetup.WriteDetailedBody(context, new InvalidOperationException("no-exception-feature"), StatusCodes.Status500InternalServerError);
    });
});

// This runs after the exception handler, so its failures are still caught. It runs before
// authentication, so auth sees the rewritten scheme, host and client address.
app.UseForwardedHeaders(forwardedHeadersOptions);
app.UseSerilogRequestLogging();
// CORS sits before authentication so preflight requests are answered without a token.
app.UseCors();
app.UseAuthentication();
app.UseAuthorization();

if (app.Environment.IsDevelopment())
{
    app.MapOpenApi();
}

// This touches no services, so it only shows that the process is answering requests.
app.MapGet("/api/health", () => Results.Ok(new
{
    status = "ok",
    service = "Lanverex.Server",
    timestampUtc = DateTimeOffset.UtcNow
}));

app.MapPosEndpoints();
app.MapAdminEndpoints();
app.MapRetailEndpoints();
app.MapPartnerEndpoints();

// This call blocks until shutdown. The bootstrap logger is disposed only after it returns.
app.Run();
