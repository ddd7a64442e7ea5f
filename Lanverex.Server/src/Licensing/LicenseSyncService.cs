using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lanverex.Infrastructure.Persistence;
using Lanverex.Licensing;

namespace Lanverex.Server.Licensing;

/// <summary>
/// Runs the startup licence checks once, then syncs with the panel on a fixed interval until the
/// host stops.
/// </summary>
public sealed class LicenseSyncService : BackgroundService
{
    private readonly IServiceProvider services;
    private readonly LicenseService licenses;
    private readonly TerminalAdmission terminals;
    private readonly BrandPackageInstaller brands;
    private readonly IOptions<LicensingOptions> options;
    private readonly ILogger<LicenseSyncService> logger;

    public LicenseSyncService(IServiceProvider services, LicenseService licenses, TerminalAdmission terminals,
        BrandPackageInstaller brands, IOptions<LicensingOptions> options, ILogger<LicenseSyncService> logger)
    {
        this.services = services;
        this.licenses = licenses;
        this.terminals = terminals;
        this.brands = brands;
        this.options = options;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Reconocer una instalación ya en uso (anterior a estas vigilancias)
        // para no arrancarle un periodo de evaluación de golpe.
        try
        {
            // A scope is needed because the database context is scoped and this service lives for
            // the whole host.
            using var scope = services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<LanverexDbContext>();
            // Only stores with users already get their trial started here; a fresh install skips
            // this block.
            if (await db.Users.AnyAsync(stoppingToken))
            {
                var tienda = await db.BusinessProfiles.Select(b => b.Name).FirstOrDefaultAsync(stoppingToken);
                licenses.EnsureDemoStarted(tienda);
                // Tope inicial: lo registrado más reciente en la bitácora. A partir de
                // ahí el reloj de la tienda se vigila con cada movimiento.
                var tope = await db.AuditEntries.MaxAsync(a => (DateTime?)a.OccurredUtc, stoppingToken);
                licenses.NoteLastSeen(tope);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "No se pudo revisar el estado inicial de la licencia.");
        }

        // La clave que reparte el agente sirve para encender la licencia en las
        // sucursales, no sólo para que conecten. Si el arranque automático (que
        // recibe la misma clave) no llegó a activarla, se intenta de este lado.
        var claveAgente = options.Value.ActivationKey;
        // Activation is tried only with a key, no licence payload yet and a configured panel.
        if (!string.IsNullOrEmpty(claveAgente) && licenses.Payload is null && licenses.PanelConfigured)
        {
            try
            {
                await licenses.ActivateAsync(claveAgente, stoppingToken);
                logger.LogInformation("Licencia de la tienda activada con la clave del agente.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "No se pudo activar la licencia de la tienda con la clave del agente.");
            }
        }

        // Values below 1 are raised to one hour, so 0 or negative settings cannot spin the loop;
        // the default 6 gives 6 hours.
        var interval = TimeSpan.FromHours(Math.Max(1, options.Value.SyncIntervalHours));
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var response = await licenses.SyncAsync(terminals.ActiveCount, stoppingToken);
                // Brand packages are applied only from a successful sync response; a sync failure
                // skips them too.
                await brands.ApplyAsync(response, stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "No se pudo sincronizar la licencia; se reintenta en la próxima vuelta.");
            }

            // A cancelled delay ends the loop quietly.
            try { await Task.Delay(interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
