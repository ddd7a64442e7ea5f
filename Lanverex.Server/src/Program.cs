/*
 * Starts the Lanverex server process. Main first handles one-shot command-line modes: service
 * install and uninstall, network access, and backup decryption. It also just opens the browser
 * when a Windows service is already installed and the executable was launched by hand. Otherwise
 * it builds an ASP.NET Core host. Configuration is layered from install settings, an optional
 * explicit settings file and an appsettings.local.json inside the data directory, so the Lanverex
 * options are read twice. After Build, the database is migrated and business reference data primes
 * BusinessTime and ModuleSwitches, then the middleware pipeline and endpoints are set up and the
 * host runs until shutdown.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Serilog.Formatting.Compact;
using Microsoft.OpenApi;
using Lanverex.Client;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Setup;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Common;
using Lanverex.Hardware;
using Lanverex.Hardware.Scales;
using Lanverex.Infrastructure;
using Lanverex.Infrastructure.Backup;
using Lanverex.Infrastructure.Persistence;
using Lanverex.Infrastructure.Security;
using Lanverex.Infrastructure.Services;
using Lanverex.Server.Api;
using Lanverex.Server.Auth;
using Lanverex.Server.Components;
using Lanverex.Server.Companies;
using Lanverex.Server.Hosting;
using Lanverex.Server.Installation;
using Lanverex.Server.Licensing;
using Lanverex.Server.Monitoring;
using Lanverex.Server.Middleware;
using Lanverex.Server.Tunnel;
using Lanverex.UI;
using Lanverex.UI.Theming;
using Npgsql;
using Serilog;
using System.Threading.RateLimiting;

namespace Lanverex.Server;

public partial class Program
{
    /// <summary>
    /// Returns the process exit code. That is the delegated command's code, or 0 after opening the
    /// browser, after a successful --prepare-database, or when the host stops. It is 1 when
    /// preparing the database fails. Exceptions from migrations are not caught and end the process.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // The three service flags are recognised only as the first argument. The process then
        // returns whatever RunElevatedTask returns, without reading configuration or building the
        // host.
        if (args?.Length >= 1 && (args[0] is "--install-service" or "--uninstall-service" or "--network-access"))
        {
            return ServiceInstaller.RunElevatedTask(args);
        }

        // The backup-decrypt command is likewise recognised only in first position and runs before
        // any configuration, logging or data-directory work.
        if (args is { Length: >= 1 } && args[0] == "--descifrar-respaldo")
        {
            return BackupDecryptCommand.Run(args);
        }

        // Setting the default thread cultures before the host exists means threads that do not set
        // their own culture format numbers and dates as es-CO, including request threads.
        var culture = new System.Globalization.CultureInfo("es-CO");
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;

        // Started as early as possible so the ApplicationStarted callback can split total startup
        // time into build, migration, data preparation and service-start phases.
        var startupClock = System.Diagnostics.Stopwatch.StartNew();

        // True only when the process was started by the Windows service control manager. It
        // decides the content root, whether ACLs are tightened, and the flag handed to
        // CompanyHostInfo.
        var runAsService = WindowsServiceHelpers.IsWindowsService();

        // An explicit settings file taken from the arguments, or null. When non-null it becomes a
        // required configuration source and disables the browser-only shortcut below.
        var settingsFile = ServerOptions.SettingsFile(args);

        // A manual launch of the main executable on Windows goes straight to the browser and exits
        // 0 instead of starting a second server. This needs no settings file, no --console or
        // --prepare-database flag, and an installed service. Any of those flags, or a different
        // executable name, falls through to a normal start.
        if (!runAsService
            && settingsFile == null
            && OperatingSystem.IsWindows()
            && !args.Contains("--console")
            && !args.Contains("--prepare-database")
            && Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "Lanverex.Server"
            && ServiceInstaller.IsServiceInstalled())
        {
            ServiceInstaller.OpenBrowser();
            return 0;
        }

        // A service's working directory is not the install folder, so the content root is pinned
        // to the application base directory. For a console run null keeps the default content
        // root.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = runAsService ? AppContext.BaseDirectory : null,
        });
        // Outside Development the UI library's assets (_content/..., _framework/...) are only found from a
        // build's manifest when asked; a published server has none and this does nothing.
        builder.WebHost.UseStaticWebAssets();

        // Sources added later override earlier ones for the same key. These files are added after
        // the builder's defaults, so they also override environment variables and command-line
        // values. The order is install defaults, the installer's settings file, the explicit file,
        // and finally the data directory's local settings.
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.install.json"), optional: true, reloadOnChange: false);
        builder.Configuration.AddJsonFile(ServiceInstaller.SettingsFilePath(AppContext.BaseDirectory), optional: true, reloadOnChange: false);
        if (settingsFile != null)
        {
            // optional: false makes a missing explicit settings file fail startup instead of being
            // silently skipped.
            builder.Configuration.AddJsonFile(settingsFile, optional: false, reloadOnChange: false);
        }

        // This first read only serves to find the data directory. It cannot see
        // appsettings.local.json yet, because that file lives inside the directory being resolved.
        var lanverex = builder.Configuration.GetSection("Lanverex").Get<LanverexOptions>() ?? new LanverexOptions();

        // Toda la instalación vive en Data:Directory (base de datos, clave de cifrado y respaldos): El acceso queda limitado a SYSTEM y Administradores.
        var dataDir = lanverex.ResolveDataDirectory();
        // Created before the ACL step and before the local settings are read, so both find an
        // existing folder.
        Directory.CreateDirectory(dataDir);
        // Only a service run tries to restrict access. A console run counts as restricted, so the
        // warning after Build appears only when Restrict returned false under the service.
        var aclRestricted = !runAsService
            || DataDirectoryAcl.Restrict(dataDir, null);
        if (runAsService)
        {
            // Backup and log directories outside the data directory get the same restriction.
            // Blank paths and paths already inside dataDir are skipped. The results are ignored,
            // so a failure here logs nothing.
            foreach (var sibling in new[]
                     {
                         lanverex.Backup.Directory, lanverex.LogsDirectory,
                     })
            {
                if (!string.IsNullOrWhiteSpace(sibling)
                    && !DataDirectoryAcl.IsInside(sibling, dataDir))
                {
                    DataDirectoryAcl.Restrict(sibling, null);
                }
            }
        }

        // LanverexOptions is re-read so that logs, backup and brand settings reflect the local
        // file. dataDir is not recomputed, so a Data:Directory set only in appsettings.local.json
        // does not move the data directory.
        builder.Configuration.AddJsonFile(Path.Combine(dataDir, "appsettings.local.json"), optional: true, reloadOnChange: false);
        lanverex = builder.Configuration.GetSection("Lanverex").Get<LanverexOptions>() ?? new LanverexOptions();

        // Snapshot used for registration-time branching on cloud, company and instance name. The
        // Configure calls bind the same sections for injection through IOptions.
        var serverSettings = builder.Configuration.GetSection("Lanverex:Server").Get<ServerOptions>() ?? new ServerOptions();
        builder.Services.Configure<LanverexOptions>(builder.Configuration.GetSection("Lanverex"));
        builder.Services.Configure<ServerOptions>(builder.Configuration.GetSection("Lanverex:Server"));
        builder.Services.Configure<Lanverex.Application.SecurityOptions>(builder.Configuration.GetSection("Lanverex:Security"));

        var localSettings = Path.Combine(dataDir, "appsettings.local.json");
        var protectedNow = false;
        try
        {
            // A true result is only used after Build to log that the database key was encrypted. A
            // missing, locked or malformed local file is tolerated here, because the connection
            // string is read from configuration next anyway.
            protectedNow = ProtectedConnectionString.ProtectFile(localSettings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
        }

        // The connection string is mandatory. Without ConnectionStrings:Lanverex startup throws
        // with setup guidance before any service is registered.
        var connection = ProtectedConnectionString.Unprotect(
            builder.Configuration.GetConnectionString("Lanverex")
            ?? throw new InvalidOperationException(
                "Falta ConnectionStrings:Lanverex. En desarrollo use 'dotnet user-secrets'; en producción la escribe el instalador en " + localSettings));

        // The service name is derived from the instance name. UseWindowsService has no effect when
        // the process is not running as a service.
        builder.Host.UseWindowsService(o => o.ServiceName = ServerOptions.ServiceNameFor(serverSettings.InstanceName));

        // The same instance is registered in DI and used as a Serilog sink below, so code that
        // resolves ErrorTelemetrySink sees the events logged at Error or above.
        var runtimeLog = new ErrorTelemetrySink();
        builder.Services.AddSingleton(runtimeLog);

        // Settings from configuration are read first, and the fluent calls after them set the
        // Information minimum and the Warning overrides for framework categories. JSON logs roll
        // daily into the resolved logs directory. Each file is capped at 1 GiB and 30 files are
        // kept. shared: true lets more than one process write the same files.
        builder.Services.AddSerilog(lc => lc
            .ReadFrom.Configuration(builder.Configuration)
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.EntityFrameworkCore", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System.Net.Http.HttpClient", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("App", "Lanverex.Server")
            .WriteTo.Sink(runtimeLog, restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Error)
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(new CompactJsonFormatter(),
                Path.Combine(lanverex.ResolveLogsDirectory(), "lanverex-server-.json"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024L * 1024 * 1024,
                retainedFileCountLimit: 30,
                shared: true));

        builder.Services.AddLanverexApplication();
        builder.Services.AddSingleton<IHostPrivacy, CloudHostPrivacy>();
        builder.Services.AddSingleton<IPublicDemo, ServerPublicDemo>();

        // Infrastructure receives the unprotected connection string and the re-read options, so
        // values from appsettings.local.json apply.
        builder.Services.AddLanverexInfrastructure(connection, lanverex, AppContext.BaseDirectory);
        builder.Services.AddSingleton<ITokenService, JwtTokenService>();
        builder.Services.AddScoped<ActorResolver>();

        builder.Services.Configure<LicensingOptions>(builder.Configuration.GetSection("Lanverex:Licensing"));
        // PostConfigure runs after binding, so Instance falls back to the server instance name
        // only when the Licensing section leaves it null.
        builder.Services.PostConfigure<LicensingOptions>(o => o.Instance ??= serverSettings.InstanceName);

        // Factory registrations like this let file-backed stores receive dataDir, which is not in
        // DI, alongside container services.
        builder.Services.AddSingleton(sp => new LicenseStateStore(
            dataDir,
            sp.GetRequiredService<ServerSecrets>(),
            sp.GetRequiredService<ILogger<LicenseStateStore>>(),
            serverSettings.InstanceName));

        builder.Services.AddSingleton(sp => new SupportContactStore(dataDir,
            sp.GetRequiredService<ILogger<SupportContactStore>>()));

        builder.Services.AddSingleton<ISoftwareMaker, LicenseSoftwareMaker>();

        // TimeProvider is optional here; when none is registered the system clock is used.
        builder.Services.AddSingleton(sp =>
            new ExternalApiRateLimiter(sp.GetService<TimeProvider>() ?? TimeProvider.System));
        builder.Services.AddSingleton(builder.Configuration.GetSection("Lanverex:Api").Get<ApiSettings>() ?? new ApiSettings());
        builder.Services.AddScoped<IntegrationAuthenticator>();

        builder.Services.AddSingleton<LicenseTrust>();
        builder.Services.AddSingleton<LicenseService>();
        builder.Services.AddSingleton<TerminalAdmission>();
        builder.Services.AddSingleton<ModuleSwitches>();
        builder.Services.AddSingleton<IModuleGate, LicenseModuleGate>();
        builder.Services.AddScoped<RequireSellingLicenseFilter>();

        // A relative brand path is resolved against the application base directory, not the
        // content root or the current directory.
        var defaultBrandDir = Path.IsPathRooted(lanverex.Brand.Path)
            ? lanverex.Brand.Path
            : Path.Combine(AppContext.BaseDirectory, lanverex.Brand.Path);

        // An active brand package in the data directory takes precedence. When ActiveDirectory
        // returns null the provider uses the default brand folder.
        builder.Services.AddSingleton(sp => new FileBrandProvider(
            BrandPackageInstaller.ActiveDirectory(dataDir) ?? defaultBrandDir,
            sp.GetRequiredService<ILogger<FileBrandProvider>>()));
        // Forwarding to the concrete singleton keeps a single FileBrandProvider shared by
        // IBrandProvider consumers and BrandPackageInstaller. The same pattern is used for the
        // backup cipher, the hosted monitors, the scale gateway and remote access settings.
        builder.Services.AddSingleton<IBrandProvider>(sp => sp.GetRequiredService<FileBrandProvider>());
        builder.Services.AddSingleton(sp => new BrandPackageInstaller(
            dataDir,
            defaultBrandDir,
            sp.GetRequiredService<FileBrandProvider>(),
            sp.GetRequiredService<LicenseService>(),
            sp.GetRequiredService<ILogger<BrandPackageInstaller>>()));

        // With Ignore, an exception escaping one background service is logged and stops only that
        // service, not the whole host.
        builder.Services.Configure<HostOptions>(o => o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore);

        builder.Services.AddHostedService<LicenseSyncService>();
        builder.Services.AddSingleton<BackupKeyRing>();
        builder.Services.AddSingleton<IBackupCipher>(sp => sp.GetRequiredService<BackupKeyRing>());
        builder.Services.AddSingleton<CloudBackupService>();
        builder.Services.AddSingleton<FileRestoreService>();
        builder.Services.AddHostedService<CloudBackupScheduler>();
        builder.Services.AddSingleton<InstallationTelemetry>();
        builder.Services.AddSingleton<HealthMonitor>();
        // HealthMonitor is resolved as a singleton and run as a hosted service through this
        // factory, so injected callers and the host share one instance.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<HealthMonitor>());
        builder.Services.AddSingleton<RemoteDashboardService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<RemoteDashboardService>());

        builder.Services.AddHostedService<FraudMonitor>();

        builder.Services.AddHostedService<ExchangeRateFeed>();

        builder.Services.AddSingleton<UpdateService>();

        builder.Services.AddSingleton<CustomerDisplayStore>();

        // Update checks are scheduled only when the process is neither a cloud nor a company
        // deployment.
        if (!serverSettings.IsCloud && !serverSettings.IsCompany)
        {
            builder.Services.AddHostedService<UpdateCheckScheduler>();
        }

        builder.Services.AddHostedService<FiscalQueueWorker>();
        builder.Services.AddHostedService<DigitalPrinterQueueWorker>();
        builder.Services.AddHostedService<PayrollQueueWorker>();

        builder.Services.AddSignalR();
        builder.Services.AddSingleton<IRestaurantEvents, SignalRRestaurantEvents>();
        // Kitchen tickets go through TrainingKitchenPrinter, which is given the server printer
        // writing under dataDir/comandas plus the training mode.
        builder.Services.AddSingleton<IKitchenPrinter>(sp => new TrainingKitchenPrinter(
            new ServerKitchenPrinter(Path.Combine(dataDir, "comandas")),
            sp.GetRequiredService<ITrainingMode>()));

        builder.Services.AddSingleton(new Hardware.ServerHardwareBridge(Path.Combine(dataDir, "puente")));

        builder.Services.AddSingleton<IServerAddresses, LanServerAddresses>();
        builder.Services.AddHostedService<KitchenPrintWorker>();

        if (!serverSettings.IsCloud)
        {
            // LAN discovery answers only outside the cloud.
            builder.Services.AddHostedService<LanDiscoveryResponder>();
        }

        builder.Services.AddSingleton(new CloudSetupCode(dataDir));
        builder.Services.AddSingleton<ServerIdentity>();

        builder.Services.AddSingleton(new ScaleHostRunner(LabelScaleRuntime.ResolveHostPath(builder.Configuration), dataDir));
        builder.Services.AddSingleton<LabelScaleRuntime>();
        builder.Services.AddSingleton<ILabelScaleGateway>(sp => sp.GetRequiredService<LabelScaleRuntime>());

        // LabelScaleRuntime is always registered so the gateway resolves. It runs only in a local
        // company process, unless Lanverex:Scales:Enabled is false.
        if (!serverSettings.IsCloud && serverSettings.IsCompany && builder.Configuration.GetValue("Lanverex:Scales:Enabled", true))
        {
            builder.Services.AddHostedService(sp => sp.GetRequiredService<LabelScaleRuntime>());
        }

        var (listenHost, listenPort) = CompanyEndpoints.HostShape(builder.Configuration["urls"]);
        builder.Services.AddSingleton(new CompanyCatalog(dataDir));
        builder.Services.AddSingleton(new CompanyHostInfo(builder.Environment.ContentRootPath, listenHost, listenPort, runAsService));
        builder.Services.AddSingleton<ICompanyRunner, CompanyProcessRunner>();
        builder.Services.AddSingleton<CompanyScales>();
        builder.Services.AddScoped<CompanyService>();

        // The supervisor runs only in a local non-company process and CompanyStopWatcher only in
        // company processes. A local install therefore runs exactly one of them, a cloud company
        // process gets only the watcher, and a plain cloud store gets neither.
        if (!serverSettings.IsCloud && !serverSettings.IsCompany)
        {
            builder.Services.AddHostedService<CompanySupervisor>();
        }

        if (serverSettings.IsCompany)
        {
            builder.Services.AddHostedService<CompanyStopWatcher>();
        }

        builder.Services.AddSingleton<IAppUpdater, NoAppUpdater>();

        // Two named panel clients differ only in timeout: 30 seconds for ordinary calls and 30
        // minutes for the backup client. Outgoing requests pass CloudTlsGuardHandler, then
        // PanelAuthHandler, before reaching the primary handler from CloudTransport.
        foreach (var (name, timeout) in new[]
                 {
                     ("panel", TimeSpan.FromSeconds(30)),
                     ("panel-respaldos", TimeSpan.FromMinutes(30)),
                 })
        {
            builder.Services.AddHttpClient(name, (sp, client) =>
                {
                    // A blank PanelUrl leaves BaseAddress unset. Trimming and then appending one
                    // slash leaves exactly one trailing slash, so relative request paths are
                    // appended to the URL instead of replacing its last segment.
                    var panelUrl = sp.GetRequiredService<IOptions<LicensingOptions>>().Value.PanelUrl;
                    if (!string.IsNullOrWhiteSpace(panelUrl))
                    {
                        client.BaseAddress = new Uri(panelUrl.TrimEnd('/') + "/");
                    }
                    client.Timeout = timeout;
                })
                .ConfigurePrimaryHttpMessageHandler(CloudTransport.CreateHandler)
                .AddHttpMessageHandler(() => new CloudTlsGuardHandler())
                .AddHttpMessageHandler<PanelAuthHandler>();
        }

        builder.Services.AddSingleton(sp => new PanelSession(dataDir,
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<ILogger<PanelSession>>()));
        // Delegating handlers used with AddHttpMessageHandler<T> must be transient, because the
        // factory builds a fresh instance for each handler chain.
        builder.Services.AddTransient<PanelAuthHandler>();

        // The setup client allows an hour per request. It has no base address and does not pass
        // through PanelAuthHandler.
        builder.Services.AddHttpClient("panel-setup", client => client.Timeout = TimeSpan.FromHours(1))
            .ConfigurePrimaryHttpMessageHandler(CloudTransport.CreateHandler)
            .AddHttpMessageHandler(() => new CloudTlsGuardHandler());
        // An explicit Lanverex:Tunnel:LocalPort fixes the tunnel's local port; otherwise
        // TunnelEndpoint.FreePort supplies one.
        var tunnelLocalPort = builder.Configuration.GetValue<int?>("Lanverex:Tunnel:LocalPort");
        var tunnelEndpoint = new TunnelEndpoint(tunnelLocalPort ?? TunnelEndpoint.FreePort());
        if (!serverSettings.IsCloud)
        {
            // Outside the cloud the server listens on the configured urls, or the local default,
            // plus the tunnel URL, joined with ';' as UseUrls expects. The tunnel URL is later
            // skipped when choosing the address to warm up.
            builder.WebHost.UseUrls((builder.Configuration["urls"] ?? "http://localhost:5000") + ";" + tunnelEndpoint.Url);
        }

        builder.Services.AddSingleton(tunnelEndpoint);
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddScoped<RemoteCircuit>();
        builder.Services.AddScoped<IRequestOrigin, RequestOrigin>();
        builder.Services.AddScoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler, RemoteCircuitHandler>();
        builder.Services.AddScoped<IApiRequestDecorator, RemoteApiDecorator>();
        builder.Services.AddSingleton(sp => new RemoteAccessStore(dataDir,
            serverSettings.IsCloud,
            sp.GetRequiredService<ILogger<RemoteAccessStore>>()));
        builder.Services.AddSingleton<IRemoteAccessSettings>(sp => sp.GetRequiredService<RemoteAccessStore>());
        builder.Services.AddSingleton<TunnelDashboardUpload>();
        builder.Services.AddSingleton<TunnelClient>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TunnelClient>());

        builder.Services.AddProblemDetails();
        builder.Services.AddExceptionHandler<ApiExceptionHandler>();
        builder.Services.AddOpenApi();

        // JWT bearer is the default scheme. The Basic scheme is only used where an endpoint or
        // policy asks for it. Options are set through AddOptions<JwtBearerOptions> so the signing
        // key can come from ServerSecrets resolved from DI.
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, IntegrationBasicHandler>("Basic", null)
            .AddJwtBearer()
            .Services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
            .Configure<ServerSecrets>((o, secrets) =>
            {
                // Keeps claim types exactly as written in the token, which the lookup of the short
                // "tid" claim below depends on.
                o.MapInboundClaims = false;
                o.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidIssuer = "lanverex-server",
                    ValidAudience = "lanverex-clients",
                    IssuerSigningKey = JwtTokenService.SigningKey(secrets),
                    ClockSkew = TimeSpan.FromMinutes(1),
                };
                // Checks run in order after the signature is valid. First, remote requests or
                // remote-session tokens are refused while remote access is off. Next, a remote
                // request carrying a local session token is refused. Last, a token with a
                // parseable tid is refused when the terminal gate rejects that machine. A
                // remote-session token used on the LAN passes while remote access is on. A missing
                // or non-Guid tid skips the terminal check.
                o.Events = new JwtBearerEvents
                {
                    OnTokenValidated = async ctx =>
                    {
                        // A request counts as coming from the Internet only by the presence of
                        // RemoteOriginFeature on the context.
                        var fromRemote = ctx.HttpContext.Features.Get<RemoteOriginFeature>() != null;
                        var remoteSession = ctx.Principal is not null
                                            && JwtTokenService.IsRemoteSession(ctx.Principal);
                        if ((fromRemote || remoteSession)
                            && !ctx.HttpContext.RequestServices.GetRequiredService<IRemoteAccessSettings>().Enabled)
                        {
                            ctx.Fail("Acceso desde Internet apagado.");
                            return;
                        }

                        if (fromRemote && !remoteSession)
                        {
                            ctx.Fail("Sesión del local usada desde Internet.");
                            return;
                        }

                        var principal = ctx.Principal;
                        if (Guid.TryParse(principal?.FindFirst("tid")?.Value, out var machineId)
                            && !await ctx.HttpContext.RequestServices.GetRequiredService<ITerminalGate>()
                                .CanWorkAsync(machineId, ctx.HttpContext.RequestAborted))
                        {
                            ctx.Fail("Equipo desautorizado.");
                        }
                    },

                    OnMessageReceived = ctx =>
                    {
                        // Browser WebSocket and SSE connections cannot carry an Authorization
                        // header, so for the restaurant hub the token is read from the
                        // access_token query value. Other paths ignore that value.
                        if (ctx.Request.Path.StartsWithSegments("/hubs/restaurante"))
                        {
                            var access = ctx.Request.Query["access_token"];
                            if (access.Count > 0)
                            {
                                ctx.Token = access;
                            }
                        }

                        return Task.CompletedTask;
                    },
                };
            });

        builder.Services.AddAuthorization();

        if (serverSettings.IsCloud)
        {
            // Only cloud instances honour X-Forwarded-For, Host and Proto; the matching
            // UseForwardedHeaders call is in the same cloud branch of the pipeline.
            builder.Services.Configure<ForwardedHeadersOptions>(o =>
            {
                o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedHost | ForwardedHeaders.XForwardedProto;
            });
        }

        builder.Services.AddRateLimiter(o =>
        {
            o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // Internet requests get a separate, stricter bucket keyed with an "internet:" prefix.
            // For example, the 11th remote attempt within a minute from one IP gets 429, while the
            // same IP on the LAN gets 60 per minute, and the two windows never share counts.
            // Requests without a remote address all share one partition.
            o.AddPolicy("auth", ctx =>
            {
                if (ctx.Features.Get<RemoteOriginFeature>() is null)
                {
                    return RateLimitPartition.GetFixedWindowLimiter(
                        ctx.Connection.RemoteIpAddress?.ToString() ?? "desconocido",
                        _ => new FixedWindowRateLimiterOptions { PermitLimit = 60, Window = TimeSpan.FromMinutes(1) });
                }

                return RateLimitPartition.GetFixedWindowLimiter(
                    "internet:" + (ctx.Connection.RemoteIpAddress?.ToString() ?? "desconocido"),
                    _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1) });
            });
            // auth-users allows 120 requests per minute per IP and does not distinguish remote
            // origin.
            o.AddPolicy("auth-users", ctx => RateLimitPartition.GetFixedWindowLimiter(
                ctx.Connection.RemoteIpAddress?.ToString() ?? "desconocido",
                _ => new FixedWindowRateLimiterOptions { PermitLimit = 120, Window = TimeSpan.FromMinutes(1) }));
        });

        builder.Services.AddRazorComponents()
            .AddInteractiveServerComponents(o =>
            {
                // Un corte de luz o de red no borra lo que el tendero ya captó; se conserva media hora para que la caja
                // vuelva a engancharse.
                o.DisconnectedCircuitRetentionPeriod = TimeSpan.FromMinutes(30);
                // At most 500 disconnected circuits are kept; beyond that the oldest are evicted
                // before their 30 minutes run out.
                o.DisconnectedCircuitMaxRetained = 500;
            })
            // Los diseños de informes y documentos viajan enteros en cada tecla (50–60k caracteres).
            .AddHubOptions(o => o.MaximumReceiveMessageSize = 1024 * 1024);
        // Providers are registered here, but compression is applied only to /_content in the
        // pipeline below.
        builder.Services.AddResponseCompression(o =>
        {
            o.Providers.Add<BrotliCompressionProvider>();
            o.Providers.Add<GzipCompressionProvider>();
        });
        builder.Services.AddLanverexUi();
        builder.Services.AddScoped<ISessionPersistence, BrowserSessionPersistence>();
        builder.Services.AddScoped<IUiPreferenceStore, BrowserPreferenceStore>();

        // Keys persist under dataDir/dp-keys with a fixed application name, so protected payloads
        // such as antiforgery tokens stay readable across restarts.
        var dp = builder.Services.AddDataProtection()
            .SetApplicationName("Lanverex.Server")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataDir, "dp-keys")));

        if (OperatingSystem.IsWindows())
        {
            // Machine-scope DPAPI lets the keys be read under whichever account runs the server on
            // this machine, but not after copying dp-keys to another machine.
            dp.ProtectKeysWithDpapi(protectToLocalMachine: true);
        }

        builder.Services.AddLanverexApiClient();
        // Applies only to minimal-API JSON serialization, not to SignalR or the Blazor circuit.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new TrimmedDecimalConverter()));

        builder.Services.AddSingleton<IServerEndpoint, SelfServerEndpoint>();
        builder.Services.AddSingleton<ITerminalInfo, ServerTerminalInfo>();

        builder.Services.AddLanverexHardware(Path.Combine(dataDir, "terminal-web"));

        var app = builder.Build();
        // Marks the end of the configuration phase in the startup timing log.
        var buildMs = startupClock.ElapsedMilliseconds;

        // Read through the bound IOptions rather than serverSettings, though both come from the
        // same section.
        var deploymentMode = app.Services.GetRequiredService<IOptions<ServerOptions>>().Value.DeploymentMode;
        app.Logger.LogInformation("Lanverex.Server {Version} iniciando en modo {Mode}. Datos en {DataDir}",
            ApiEndpoints.ServerVersion, deploymentMode, dataDir);
        if (protectedNow)
        {
            app.Logger.LogInformation("La clave de la base quedó cifrada con el almacén seguro de Windows en {File}.", localSettings);
        }

        // Logged here because the application logger only exists after Build; see aclRestricted
        // for when it fires.
        if (!aclRestricted)
        {
            app.Logger.LogWarning("No se pudieron restringir los permisos de {DataDir}: revise que solo SYSTEM y Administradores tengan acceso.", dataDir);
        }

        if (deploymentMode == DeploymentMode.Cloud)
        {
            app.Logger.LogInformation("Tienda de la nube {Instance}{Demo}",
                serverSettings.InstanceName ?? "(sin nombre)", serverSettings.PublicDemo ? " (demostración pública)" : "");
        }

        // Builds the full host so DI and configuration match a normal start, but only runs
        // PrepareForInstallAsync. It returns 0 on success, or 1 with the exception on stderr, and
        // never runs MigrateAsync or the pipeline.
        if (args.Contains("--prepare-database"))
        {
            try
            {
                await DatabaseMigrator.PrepareForInstallAsync(app.Services);
                app.Logger.LogInformation("Base de datos lista.");
                return 0;
            }
            catch (Exception ex)
            {
                app.Logger.LogError(ex, "No se pudo preparar la base de datos.");
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        // Migrations finish before any reference data is read and before the host serves requests;
        // a failure here ends startup.
        await DatabaseMigrator.MigrateAsync(app.Services);
        var migrateMs = startupClock.ElapsedMilliseconds;

        // Primes the business time zone and the module switches from reference data. Database
        // errors and InvalidOperationException are swallowed so the server still starts, leaving
        // BusinessTime and the switches unchanged.
        using (var scope = app.Services.CreateScope())
        {
            try
            {
                var reference = scope.ServiceProvider.GetRequiredService<ReferenceData>();
                var business = await reference.BusinessAsync(CancellationToken.None);
                BusinessTime.Use(business.TimeZoneId);

                var switches = scope.ServiceProvider.GetRequiredService<ModuleSwitches>();
                switches.RestaurantOff = business.RestaurantOff;
                // Without a country code PayrollOff is left as it was. With one, payroll is
                // switched off when the country profile has no payroll.
                if (!string.IsNullOrEmpty(business.CountryCode))
                {
                    switches.PayrollOff = !(await reference.CountryAsync(CancellationToken.None)).Profile.HasPayroll;
                }
            }
            catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException)
            {
            }
        }

        using (var scope = app.Services.CreateScope())
        {
            // Copies the licence registration's email and phone into the business contact.
            // Database failures only log a warning and startup continues.
            try
            {
                var registration = scope.ServiceProvider.GetRequiredService<LicenseService>().Snapshot();
                await scope.ServiceProvider.GetRequiredService<SetupService>()
                    .FillContactFromRegistrationAsync(registration.Email, registration.Phone);
            }
            catch (Exception ex) when (ex is DbUpdateException or NpgsqlException or InvalidOperationException)
            {
                app.Logger.LogWarning(ex, "No se pudo completar el contacto del negocio con el del registro.");
            }
        }

        var prepareMs = startupClock.ElapsedMilliseconds;

        // Runs once the server is listening. For example, with Total 5000, build 1200, migrate
        // 3000 and prepare 3500, it logs phases of 1200, 1800, 500 and 1500 ms.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            app.Logger.LogInformation(
                "Arranque en {Total} ms: configuración {Build} ms, base de datos {Migrate} ms, datos del negocio {Prepare} ms, servicios y rutas {Services} ms",
                startupClock.ElapsedMilliseconds, buildMs, migrateMs - buildMs, prepareMs - migrateMs,
                startupClock.ElapsedMilliseconds - prepareMs);

            var addresses = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()?.Addresses;
            if (!serverSettings.IsCloud)
            {
                // The first bound address other than the tunnel URL is passed to
                // WarmLocalServerAsync in the background with the stopping token. The task itself
                // is discarded.
                var listening = addresses?.FirstOrDefault(u => u != tunnelEndpoint.Url);
                if (listening is not null)
                {
                    _ = Task.Run(() => WarmLocalServerAsync(listening, app.Logger, app.Lifetime.ApplicationStopping));
                }
            }
        });

        // As the first middleware it times everything after it. Requests of 400 ms or more are
        // logged as slow (399 ms is not), except /_blazor traffic, whose long-lived connections
        // would always exceed the limit.
        app.Use(async (context, next) =>
        {
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            await next();
            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(started);
            if (elapsed.TotalMilliseconds >= 400
                && !context.Request.Path.StartsWithSegments("/_blazor"))
            {
                app.Logger.LogWarning("Petición lenta: {Method} {Path} tardó {Milliseconds} ms",
                    context.Request.Method, context.Request.Path.Value, (int)elapsed.TotalMilliseconds);
            }
        });
        // RemoteOriginMiddleware must run before the rate limiter and authentication, because both
        // read RemoteOriginFeature. Cloud instances use forwarded headers instead.
        if (serverSettings.IsCloud)
        {
            app.UseForwardedHeaders();
        }
        else
        {
            app.UseMiddleware<RemoteOriginMiddleware>();
        }

        app.UseExceptionHandler();
        app.UseMiddleware<SecurityHeadersMiddleware>();
        // Only static library assets under /_content are compressed.
        app.UseWhen(
            ctx => ctx.Request.Path.StartsWithSegments("/_content"),
            branch => branch.UseResponseCompression());
        // API paths (and the external API's, which answer integrations) keep their raw status
        // codes and problem details. Only page requests are re-executed to /not-found.
        var externalPrefixes = app.Services.GetRequiredService<ApiSettings>().Integrations.Select(i => i.Prefix.TrimEnd('/')).ToList();
        // A prefix like "/ext/" is trimmed to "/ext" before matching, since StartsWithSegments
        // compares whole segments. The prefix list is computed once at startup.
        app.UseWhen(
            ctx => !ctx.Request.Path.StartsWithSegments("/api") && !externalPrefixes.Any(p => ctx.Request.Path.StartsWithSegments(p)),
            branch => branch.UseStatusCodePagesWithReExecute("/not-found"));
        app.UseMiddleware<ApiVersionMiddleware>();
        // Runs before authentication, so throttled login attempts are rejected before any token
        // validation.
        app.UseRateLimiter();
        if (serverSettings.PublicDemo)
        {
            // The public demo guard is added only for public demo instances, ahead of
            // authentication.
            app.UseMiddleware<PublicDemoGuard>();
        }

        app.UseAuthentication();
        // Sits between authentication and authorization, so it sees the authenticated user before
        // endpoint authorization runs. Antiforgery follows both, as the framework requires.
        app.UseMiddleware<RemoteAccessGate>();
        app.UseAuthorization();
        app.UseAntiforgery();

        if (app.Environment.IsDevelopment())
        {
            // The OpenAPI document is exposed only in Development.
            app.MapOpenApi("/openapi/{documentName}.json");
        }

        // Every API group mapped here passes through the whole middleware pipeline above,
        // including rate limiting, remote gating and authentication.
        app.MapLanverexApi();
        app.MapRetailApi();
        app.MapLicenseApi();
        app.MapRetailCompleteApi();
        app.MapEInvoiceApi();
        app.MapPayrollApi();
        app.MapPrivacyApi();
        app.MapRestaurantApi();
        app.MapWaitersApi();
        app.MapReportDesignerApi();
        app.MapDesignedDocumentApi();
        app.MapHardwareBridgeApi();
        app.MapLabelScaleApi();
        app.MapHealthApi();
        app.MapSecurityApi();
        app.MapAccountingApi();
        app.MapDataResetApi();
        app.MapStaffApi();
        app.MapRemoteAccessApi();
        app.MapCompanyApi();
        app.MapExternalApi();
        app.MapStaticAssets();
        // AddAdditionalAssemblies makes routable pages from the UI library reachable alongside
        // those in App's assembly.
        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(typeof(UiAssembly).Assembly);

        // Blocks until the host shuts down; a normal stop then returns 0.
        await app.RunAsync();
        return 0;
    }
}
