/*
 * Starts the server process. RunWithSerilog installs Serilog as the global logger and builds the
 * ASP.NET Core host with its services, authentication, rate limits and cookie and proxy settings.
 * It then assembles the pipeline, maps hubs, pages and slice endpoints, prints the addresses and
 * runs until shutdown. A startup failure is logged, shown on the console until Enter, and ends
 * with exit code 1. Whatever happens, the finally block flushes the log and ends the process
 * through Environment.Exit.
 */
using System.Threading;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;
using Lanverex.Application;
using Lanverex.Application.Ai;
using Lanverex.Application.Printing;
using Lanverex.Hardware.Printing;
using Lanverex.Client;
using Lanverex.Infrastructure;
using Lanverex.Infrastructure.Identity;
using Lanverex.Licensing;
using Lanverex.Server.Endpoints;
using Lanverex.Server.Hubs;
using Lanverex.Server.Services;
using Lanverex.Tunnel.Server;
using Lanverex.Server.Auth;
using Lanverex.UI.Commands;
using Serilog;
using Serilog.Events;

namespace Lanverex.Server;

/// <summary>
/// Entry point principal de LANVEREX SERVER: API, UI Blazor y servicios de fondo.
/// </summary>
public class Program
{
    public static async Task Main(string[] args)
    {
        // RunWithSerilog never returns normally: its finally block always calls Environment.Exit.
        RunWithSerilog(args);
    }

    private static void RunWithSerilog(string[] args)
    {
        // Set only after every console call below succeeded, so the finally block touches the
        // cursor only when it really hid it.
        var cursorHiddenForRun = false;
        // Logs go beside the executable rather than into the current directory, which can differ,
        // e.g. for a Windows service.
        var logDir = Path.Combine(AppContext.BaseDirectory, "logs");
        Directory.CreateDirectory(logDir);
        // With daily rolling, Serilog inserts the day's date before the extension of
        // "lanverex-.log" and keeps the 30 newest files.
        var logPath = Path.Combine(logDir, "lanverex-.log");
        // Application events are kept from Information up. The framework categories below are
        // raised to Warning, so their per-request and query messages at Information are dropped.
        var logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.EntityFrameworkCore", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.AspNetCore.SignalR", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.AspNetCore.Components", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.AspNetCore.Http", LogEventLevel.Warning)
            .MinimumLevel.Override("System.Net.Http", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Extensions.Hosting", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Extensions.Hosting.Lifetime", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(logPath, rollingInterval: RollingInterval.Day,
            retainedFileCountLimit: 30)
            .CreateLogger();
        // UseSerilog() with no arguments uses this static logger, so the host writes to the same
        // file sink.
        Log.Logger = logger;

        // Indica si el host terminó, para decidir el código de salida al cerrar.
        var startupHostedAppEnded = false;
        var startupFailMessage = "";
        var version = System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString() ?? "unknown";
        Log.Information("LANVEREX server version={Version}", version);
        Log.Information("Log directory: {LogDir}", logDir);
        try
        {
            var builder = WebApplication.CreateBuilder(args);

            // Reemplaza el logger default de .NET (texto plano a stdout) por Serilog
            // con archivo rolling diario.
            builder.Host.UseSerilog();

            // Preparar la consola para el modo interactivo
            try
            {
                // These calls throw when there is no console, as under a Windows service. The
                // catch skips the rest of the block and leaves cursorHiddenForRun false.
                Console.InputEncoding = System.Text.Encoding.UTF8;
                Console.OutputEncoding = System.Text.Encoding.UTF8;
                Console.TreatControlCAsInput = false;
                Console.SetCursorPosition(0, 0);
                Console.Clear();
                Console.CursorVisible = false;
                cursorHiddenForRun = true;
            }
            catch
            {
                // Si no hay consola disponible, silenciosamente continuar
            }

            // Servicios de infraestructura (DB, Identity, Repositorios, Casos de Uso)
            builder.Services.AddLanverexCore(builder.Configuration);

            // Configuración Central De Puertos Y Rutas
            builder.Services.Configure<ServerConnectionOptions>(builder.Configuration.GetSection("Server"));
            // Options configurations run in registration order, so this class runs after the
            // "Server" section is bound and can adjust the bound values.
            builder.Services.AddSingleton<IConfigureOptions<ServerConnectionOptions>, ConnectionOptionsConfiguration>();

            // Servicios de Aplicación
            builder.Services.AddSingleton<IAppConfig, DefaultAppConfig>();
            builder.Services.AddSingleton<ApplicationBootstrap>();
            builder.Services.AddSingleton<NotificationService>();

            // Servicio IA
            builder.Services.AddHttpClient<GeminiProductDetectionService>().ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12
            });
            // Chosen per scope: the Gemini service, on the named client "GEMINI", only when
            // Ai.Enabled is true and ApiKey is not blank. A missing Ai section, like any other
            // case, gives DisabledProductDetectionService.
            builder.Services.AddScoped<IProductDetectionService>(sp =>
            {
                var options = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<ServerConnectionOptions>>();
                if (options.Value.Ai?.Enabled == true && !string.IsNullOrWhiteSpace(options.Value.Ai.ApiKey))
                {
                    var httpClientFactory = sp.GetRequiredService<System.Net.Http.IHttpClientFactory>();
                    return new GeminiProductDetectionService(httpClientFactory.CreateClient("GEMINI"), options.Value.Ai.ApiKey);
                }
                return new DisabledProductDetectionService();
            });

            builder.Services.AddHttpClient("HealthCheck");
            builder.Services.AddHttpClient("LicTable");

            // Identidad: iteraciones de PBKDF2 para el hash de contraseñas.
            builder.Services.Configure<PasswordHasherOptions>(options =>
            {
                // The Identity password hasher uses this count for hashes it creates.
                options.IterationCount = 100000; // Aumentar la dificultad de PBKDF2
            });

            // DataProtection
            var dataProtectionService = builder.Services.AddDataProtection()
                .SetApplicationName("Lanverex.Server");

            builder.Services
                .AddHttpContextAccessor()
                .AddHttpClient();

            builder.Services.AddLogging(log =>
            {
                log.AddConfiguration(builder.Configuration.GetSection("Logging"));
                log.AddConsole();
            });

            // Core services
            builder.Services.AddOpenApi();
            builder.Services.AddRazorPages();
            builder.Services.AddServerSideBlazor();
            builder.Services.AddResponseCompression(x => { x.EnableForHttps = true; });

            // Límites de formularios multipart
            builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o => o.MultipartBodyLengthLimit = 210241024);
            builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(f => f.MultipartHeadersLengthLimit = 32000);
            builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(f => f.MultipartHeadersCountLimit = 100);

            // Autenticación JWT
            builder.Services.AddAuthentication("ApiKeyOrActor")
                .AddScheme<AuthenticationSchemeOptions, ApiKeyAuthHandler>(ApiKeyAuthHandler.SchemeName, _ => { })
                .AddJwtBearer("Jwt", options =>
                {
                    var jwtSection = builder.Configuration.GetSection("Jwt");
                    var jwtKey = jwtSection.GetValue<string>("Key") ?? "";
                    // This delegate runs when the Jwt scheme's options are first built. A missing
                    // Jwt:Key therefore throws on the first use of that scheme, not while the host
                    // is built.
                    if (string.IsNullOrEmpty(jwtKey))
                        throw new InvalidOperationException("Jwt:Key must be set in appsettings.json");
                    // The UTF-8 bytes of the configured key are the symmetric signing key. Issuer,
                    // audience, lifetime and signature must all match for a token to pass.
                    var keyBytes = System.Text.Encoding.UTF8.GetBytes(jwtKey);
                    options.TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                    {
                        ValidateIssuer = true,
                        ValidateAudience = true,
                        ValidateLifetime = true,
                        ValidateIssuerSigningKey = true,
                        ValidIssuer = jwtSection["Issuer"],
                        ValidAudience = jwtSection["Audience"],
                        IssuerSigningKey = new Microsoft.IdentityModel.Tokens.SymmetricSecurityKey(keyBytes)
                    };
                    options.RequireHttpsMetadata = false;
                    options.SaveToken = true;
                });

            // Rate Limiting
            builder.Services.AddRateLimiter(options =>
            {
                // Login: 10 requests per minute per IP
                options.AddPolicy("login", httpContext =>
                    RateLimitPartition.GetFixedWindowLimiter(
                        httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                        _ => new FixedWindowRateLimiterOptions
                        {
                            PermitLimit = 10,
                            Window = TimeSpan.FromMinutes(1),
                            QueueLimit = 0
                        }));
                // Venta: 60 requests per minute per IP
                options.AddFixedWindowLimiter("venta", opt =>
                {
                    // "login" keeps a separate window per remote IP, and every request without an
                    // address shares the "unknown" one. AddFixedWindowLimiter instead keeps one
                    // window for all callers of the policy: the 61st "venta" request in a minute,
                    // from any client, is rejected at once, since nothing is queued.
                    opt.PermitLimit = 60;
                    opt.Window = TimeSpan.FromMinutes(1);
                    opt.QueueLimit = 0;
                });
                // Reportes: 20 requests per minute per IP
                options.AddFixedWindowLimiter("reporte", opt =>
                {
                    // One shared window for "reporte" too: 20 requests per minute across all
                    // clients, with no queue.
                    opt.PermitLimit = 20;
                    opt.Window = TimeSpan.FromMinutes(1);
                    opt.QueueLimit = 0;
                });
            });

            // Tunnel
            builder.Services.AddSingleton(sp => new Lanverex.Tunnel.TunnelOptions
            {
                EnableTunnel = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<ServerConnectionOptions>>().Value.EnableTunnel,
                AutoStart = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<ServerConnectionOptions>>().Value.TunnelAutoStart,
            });

            // SSL / antiforgery: el front puede ir detrás de IIS/Nginx.
            builder.Services.AddAntiforgery(opts =>
            {
                opts.HeaderName = "X-CSRF-TOKEN";
                opts.Cookie.HttpOnly = true;
                opts.Cookie.Name = ".LANVEREX.Antiforgery";
                opts.Cookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax;
                opts.Cookie.SecurePolicy = Microsoft.AspNetCore.Http.CookieSecurePolicy.SameAsRequest;
            });
            builder.Services.Configure<Microsoft.AspNetCore.Builder.CookiePolicyOptions>(opts =>
            {
                // UseCookiePolicy applies these to cookies appended after it.
                // MinimumSameSitePolicy None raises no cookie's SameSite, and Secure Always sets
                // the Secure flag on each of them.
                opts.MinimumSameSitePolicy = Microsoft.AspNetCore.Http.SameSiteMode.None;
                opts.Secure = Microsoft.AspNetCore.Http.CookieSecurePolicy.Always;
            });
            builder.Services.Configure<Microsoft.AspNetCore.Builder.ForwardedHeadersOptions>(opts =>
            {
                // Confiamos en loopback, red local y la red Docker por defecto para que IIS/nginx pueda mandar el remote-ip.
                opts.KnownIPNetworks.Add(new System.Net.IPNetwork(System.Net.IPAddress.Parse("127.0.0.0"), 8));
                opts.KnownIPNetworks.Add(new System.Net.IPNetwork(System.Net.IPAddress.Parse("10.0.0.0"), 8));
                opts.KnownIPNetworks.Add(new System.Net.IPNetwork(System.Net.IPAddress.Parse("172.16.0.0"), 12));
                opts.KnownIPNetworks.Add(new System.Net.IPNetwork(System.Net.IPAddress.Parse("192.168.0.0"), 16));
                // X-Forwarded-For and X-Forwarded-Proto are honoured only from senders inside the
                // listed networks. From anyone else they are ignored and the connection's own
                // address stays; X-Forwarded-Host is not applied.
                opts.ForwardedHeaders = Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor
                    | Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto;
            });

            // ===== HOSTED SERVICE — LanverexServerBackgroundService respeta Server:EnableTunnel y los puertos del appsettings =====
            builder.Services.AddSingleton(sp => sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<ServerConnectionOptions>>().Value);
            // The singleton above exposes the bound ServerConnectionOptions value directly, so it
            // can be injected without IOptions.
            builder.Services.AddHostedService<LanverexServerBackgroundService>();

            // ===== WINDOWS SERVICE: si la EXE es invocada por SCM se registra como Windows Service;
            // si no, arranca en consola por Kestrel.
            if (WindowsServiceHelpers.IsWindowsService())
            {
                Log.Information("Iniciando como Windows Service (SCM detectado).");
                // Only under the service control manager does the host lifetime follow service
                // start and stop; otherwise it runs as a console process.
                builder.Services.AddWindowsService(options =>
                {
                    options.ServiceName = "LanverexServer";
                });
            }
            else
            {
                Log.Information("Consola: ASP.NET Core vía Kestrel (sin --service/vgenaye-Windows).");
            }

            var app = builder.Build();

            var server = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>();
            var addrFeature = server.Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();
            var actualPort = 5505; // Default fallback
            if (addrFeature != null)
            {
                foreach (var address in addrFeature.Addresses)
                {
                    if (System.Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Port != 0)
                    {
                        actualPort = uri.Port;
                        break;
                    }
                }
            }

            // 1) SECURITY / TLS
            app.UseForwardedHeaders();
            // Runs after UseForwardedHeaders, so a request forwarded by a known proxy with
            // X-Forwarded-Proto: https counts as HTTPS and is not redirected.
            app.UseHttpsRedirection();
            app.UseCookiePolicy();

            // 2) STATIC FILES
            var provider = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider();
            // The mapping table is a dictionary whose Add throws on an existing key, so each type
            // is added only when missing.
            if (!provider.Mappings.ContainsKey(".wasm"))
                provider.Mappings.Add(".wasm", "application/wasm");
            if (!provider.Mappings.ContainsKey(".dll"))
                provider.Mappings.Add(".dll", "application/octet-stream");

            // The first handler serves the web root with default content types, and the two below
            // add the .wasm and .dll types. The first handler that finds a file answers.
            app.UseStaticFiles(); // DEFAULT WEBROOT (wwwroot)
            // Current and base directory match when started from the install folder, but not
            // necessarily as a service. PhysicalFileProvider throws when its folder does not
            // exist, which ends startup through the general catch.
            app.UseStaticFiles(new Microsoft.AspNetCore.Builder.StaticFileOptions
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(
                    Path.Combine(Directory.GetCurrentDirectory(), "wwwroot")),
                RequestPath = "",
                ContentTypeProvider = provider,
            });
            app.UseStaticFiles(new Microsoft.AspNetCore.Builder.StaticFileOptions
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(
                    Path.Combine(AppContext.BaseDirectory, "wwwroot")),
                RequestPath = "",
                ContentTypeProvider = provider,
            });
            // Responses already sent by the static-file handlers above never reach this
            // middleware.
            app.UseResponseCompression();

            // 3) ROUTING EARLY
            app.UseRouting();

            // 4) SECURITY MIDDLEWARE (después de Routing, antes de Authn/Authz)
            app.UseRateLimiter();
            app.UseCors();
            app.UseAntiforgery();

            // 5) AUTENTICACIÓN Y AUTORIZACIÓN
            app.UseAuthentication();
            app.UseAuthorization();

            // 6) ENDPOINTS (SIEMPRE AL FINAL)
            app.MapOpenApi();
            app.MapStaticAssets();

            // Reports the fixed string "0.9.3" rather than the assembly version logged at startup,
            // plus the configured ApiPort. The tunnel host is included only when TunnelAutoStart
            // is on, otherwise null.
            app.MapGet("/api/v1/health", (Microsoft.Extensions.Options.IOptions<ServerConnectionOptions> opts) =>
            {
                return Results.Json(new
                {
                    status = "healthy",
                    version = "0.9.3",
                    port = opts.Value.ApiPort,
                    tunnel = opts.Value.TunnelAutoStart ? opts.Value.TunnelHost : null
                });
            });

            // SignalR Hubs (Webcams)
            var webcamPort = builder.Configuration.GetValue("Server:WebcamPort", 7896);
            // RequireHost matches only requests whose Host header carries the webcam port, 7896
            // when Server:WebcamPort is unset. The same path on another port does not reach the
            // hub.
            app.MapHub<ExploradorWebcamHub>("/hubs/webcam").RequireHost($"*:{webcamPort}");

            // Razor Pages + Blazor UI (acceso vía LAN y Cloudflare Tunnel)
            app.MapRazorPages();
            app.MapBlazorHub();
            // Any path no other endpoint matches renders /_Host, so a deep link opened directly
            // still reaches the Blazor router.
            app.MapFallbackToPage("/_Host");


            // Middleware global: atrapa cualquier excepción no manejada y registra en Serilog.
            app.UseMiddleware<Lanverex.Server.Middleware.UnhandledExceptionMiddleware>();

            // Endpoints por slice.
            RegisterEndpointsOnce();

            // Cabeceras del cliente web en la negociación del circuito Blazor.
            app.Use(async (httpContext, next) =>
            {
                // StartsWithSegments also matches paths below /_blazor/negotiate. The headers are
                // written onto the incoming request, so handlers running after this see them as if
                // the client had sent them.
                if (httpContext.Request.Path.StartsWithSegments("/_blazor/negotiate"))
                {
                    httpContext.Request.Headers["X-Lanverex-Client"] = "WEB";
                    httpContext.Request.Headers["Lanverex-Circuit-MarkAsFailed"] = "true";
                }
                await next();
            });

            var runtimeOpts = app.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<ServerConnectionOptions>>().Value;
            var prev = Console.ForegroundColor;
            // The printed port is the configured ApiPort, not an address Kestrel reports after
            // binding.
            var port = runtimeOpts.ApiPort;
            Console.WriteLine();
            Console.ForegroundColor = GuiClientShell.ClientGrey;
            Console.WriteLine("  LANVEREX SERVER");
            Console.ForegroundColor = GuiClientShell.ClientRed;
            Console.WriteLine("  ─────── /web/ · LAN ───────");
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($"  http://localhost:{port}/");
            Console.WriteLine($"  http://<LAN>:{port}/  (misma red / Cloudflare Tunnel)");
            Console.WriteLine($"  POST http://localhost:{port}/api/v1/...");
            Console.WriteLine();
            Console.ForegroundColor = prev;

            var startupCts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            // Set before Run and cleared in the inner finally. It ends up true only when Run
            // throws and an outer catch sets it again; after a normal shutdown it is false and the
            // exit code is left alone.
            startupHostedAppEnded = true;
            Console.CancelKeyPress += (_, e) =>
            {
                // Cancel = true suppresses the runtime's default Ctrl+C termination. The handler
                // then asks the host to stop and exits with 0, or with 1 if StopApplication
                // throws.
                e.Cancel = true;
                try
                {
                    app.Lifetime.StopApplication();
                    // StopApplication solo pide el apagado y no garantiza que Run() retorne;
                    // se fuerza la salida del proceso.
                    Environment.Exit(0);
                }
                catch
                {
                    Environment.Exit(1);
                }
            };

            try
            {
                app.Run();
            }
            finally
            {
                startupHostedAppEnded = false;
                startupCts.Cancel();
            }
        }
        catch (Lanverex.Infrastructure.LanverexDataInitializationException dataEx)
        {
            // Marks the failure so the finally block prints the message, waits for Enter and sets
            // exit code 1.
            startupHostedAppEnded = true;
            startupFailMessage =
                "LANVEREX SERVER stopped — DATABASE / SEED\n" +
                "──────────────────────────────────────────\n" +
                $"{dataEx.Message}\n\n" +
                "• An older database may exist: the server upgrades the schema by comparing the EF model with PostgreSQL (no data loss).\n" +
                "• pgAdmin-only changes are picked up on next start without deleting the DB.\n" +
                "• If this persists after redeploy, check the connection in appsettings, PostgreSQL availability, and host rights to the schema.\n" +
                "• Developer regen for special cases: `dotnet ef database drop` + `dotnet ef database update` from Lanverex.Infrastructure/src.";
            Log.Error(dataEx, "Database / seed initialization\n{Message}\n", dataEx.Message);
        }
        catch (Exception ex)
        {
            startupHostedAppEnded = true;
            startupFailMessage = "Fatal startup error: " + ex;
            Log.Fatal(ex, "LANVEREX SERVER failed during startup");
        }
        finally
        {
            // A failure path that left ExitCode at 0 is raised to 1; a non-zero code set elsewhere
            // is kept.
            if (startupHostedAppEnded && Environment.ExitCode == 0)
            {
                Log.Information("LANVEREX Server host ended (shutdown signal {Signal}); cerrando con código 1", Environment.ExitCode);
                Environment.ExitCode = 1;
            }

            if (startupHostedAppEnded)
            {
                if (cursorHiddenForRun)
                {
                    Console.CursorVisible = true;
                }
                // Only the failure paths fill in the message. The empty catch swallows any console
                // error, e.g. when no console is attached.
                if (!string.IsNullOrEmpty(startupFailMessage))
                {
                    var prevColor = Console.ForegroundColor;
                    try
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine();
                        Console.WriteLine(startupFailMessage);
                        Console.ForegroundColor = prevColor;
                        Console.WriteLine("Press Enter after reading the message to continue...");
                        Console.Out.Flush();
                        Console.ReadLine();
                    }
                    catch { }
                    finally
                    {
                        try { Console.ForegroundColor = prevColor; }
                        catch { }
                    }
                }
            }

            // Flushed here because Environment.Exit would otherwise end the process with events
            // still buffered.
            Log.CloseAndFlush();
            // Forzar la salida del proceso aunque queden servicios de fondo vivos.
            if (startupHostedAppEnded && Environment.ExitCode == 0)
            {
                Environment.ExitCode = 1;
            }
            // Ends the process even with hosted services or other threads still alive, using the
            // code worked out above. After a normal shutdown that is whatever ExitCode holds.
            Environment.Exit(Environment.ExitCode);
        }
    }

    /// <summary>
    /// Registra los endpoints por slice (de nuevo, aunque ya se hubieran registrado).
    /// </summary>
    public static void RegisterEndpointsOnce()
    {
        // Clearing the flag first means the guard in InitializeEndpointsOnce never skips a call
        // made through here; only its direct callers are skipped after the first run.
        _endpointsInitialized = false;
        InitializeEndpointsOnce();
    }

    private static bool _endpointsInitialized;

    /// <summary>
    /// Idempotente: registra los endpoints si todavía no se hizo.
    /// </summary>
    public static void InitializeEndpointsOnce()
    {
        if (_endpointsInitialized) return;
        // The flag is set before mapping, so if one Map call throws, later calls to
        // InitializeEndpointsOnce do not retry.
        _endpointsInitialized = true;

        // The target app is read from Lanverex.Server.UiAppHolder.App at call time rather than
        // passed in.
        var app = Lanverex.Server.UiAppHolder.App;
        app.MapAuthEndpoints();
        app.MapSystemEndpoints();
        app.MapCatalogEndpoints();
        app.MapPosEndpoints();
        app.MapEcommerceEndpoints();
        app.MapCommerceCatalogEndpoints();
        app.MapDynamicPricingEndpoints();
        app.MapInventoryEndpoints();
        app.MapInventoryAuditDetailedEndpoints();
        app.MapAccountingEndpoints();
        app.MapTreasuryEndpoints();
        app.MapHrEndpoints();
        app.MapPermissionCatalogEndpoints();
        app.MapMediaEndpoints();
        app.MapProductImageEndpoints();
        app.MapPublicScanEndpoint();
        app.MapReportsEndpoints();
        app.MapScanEndpoints();
        app.MapSyncEndpoints();
        app.MapTablesEndpoints();
    }
}
