namespace Lanverex.Server.Licensing;

/// <summary>
/// Cada hora sube el último respaldo local a la nube si todavía no está respaldado
/// (<see cref="CloudBackupService.UploadLatestIfNewAsync"/> lo decide contra el último
/// éxito registrado). Un fallo se registra en el log; no detiene nada.
/// </summary>
public sealed class CloudBackupScheduler(CloudBackupService cloud, ILogger<CloudBackupScheduler> logger)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Deja que termine el arranque antes de medir si hay algo nuevo que subir.
            await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await cloud.UploadLatestIfNewAsync(stoppingToken);
            }
            catch (Application.AppException ex)
            {
                // An AppException means the cloud is not ready or the panel refused, so it is
                // logged as information only.
                logger.LogInformation("Respaldo en la nube pendiente: {Message}", ex.Message);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                // Shutdown cancellation is not caught and ends ExecuteAsync. Any other failure
                // never stops the loop.
                logger.LogWarning(ex, "Falló la subida del respaldo a la nube; se reintenta en una hora.");
            }

            try
            {
                // The hour counts from the end of each attempt, not on a fixed clock.
                await Task.Delay(TimeSpan.FromHours(1), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
