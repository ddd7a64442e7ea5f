/*
 * Runs in the background: after removing old setups and reporting any pending install, it waits
 * five minutes, then loops to check for a new version once every 24 hours. On each pass it reports
 * pending installs and applies overdue mandatory updates. Cancellation during the startup steps or
 * the loop ends the service quietly.
 */
using Microsoft.Extensions.Hosting;

namespace Lanverex.Server.Licensing;

/// <summary>
/// Revisa si hay versión nueva al arrancar y cada 24 h, informa las
/// instalaciones pendientes y aplica las actualizaciones obligatorias vencidas.
/// </summary>
public sealed class UpdateCheckScheduler(UpdateService updates, TimeProvider time) : BackgroundService
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(24);
    private static readonly TimeSpan WatchEvery = TimeSpan.FromMinutes(15);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        updates.CleanUpOldSetups();
        try {
            await updates.ReportPendingInstallAsync(stoppingToken);
            await Task.Delay(TimeSpan.FromMinutes(5), time, stoppingToken);
        } catch (OperationCanceledException) { return; }

        // MinValue makes the first pass of the loop check for updates at once.
        var nextCheck = DateTimeOffset.MinValue;
        while (!stoppingToken.IsCancellationRequested) {
            try {
                if (time.GetUtcNow() >= nextCheck) {
                    await updates.CheckAsync(stoppingToken);
                    nextCheck = time.GetUtcNow() + CheckEvery;
                }
                await updates.ReportPendingInstallAsync(stoppingToken);
                await updates.ApplyMandatoryIfDueAsync(stoppingToken);
                var wait = nextCheck - time.GetUtcNow();
                // Con una actualización pendiente la vigilancia es más estrecha.
                if (updates.MandatoryPending || updates.InstallPending) {
                    // For example, with 20 hours left before the next check and an update pending,
                    // the wait drops to 15 minutes.
                    if (wait > WatchEvery) wait = WatchEvery;
                }
                // A zero or negative wait becomes one second, so Delay never gets a negative span.
                await Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.FromSeconds(1), time, stoppingToken);
            } catch (OperationCanceledException) { break; }
        }
    }
}
