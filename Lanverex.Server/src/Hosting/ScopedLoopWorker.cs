namespace Lanverex.Server.Hosting;

/// <summary>
/// A background loop that, every <see cref="Every"/>, opens a scope and runs one pass of an
/// Application service (a queue, a sweep). A failed pass is logged and the next one runs on time;
/// only shutdown ends the loop.
/// </summary>
public abstract class ScopedLoopWorker(IServiceScopeFactory scopes, ILogger logger) : BackgroundService
{
    /// <summary>Time between the end of one pass and the start of the next.</summary>
    protected abstract TimeSpan Every { get; }

    /// <summary>Wait before the first pass, so the start and the migration finish first.</summary>
    protected virtual TimeSpan FirstDelay => TimeSpan.FromSeconds(20);

    /// <summary>One pass; returns how many items it handled.</summary>
    protected abstract Task<int> RunOnceAsync(IServiceProvider services, CancellationToken ct);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var wait = FirstDelay;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(wait, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            wait = Every;
            try
            {
                using var scope = scopes.CreateScope();
                var done = await RunOnceAsync(scope.ServiceProvider, stoppingToken);
                if (done > 0)
                {
                    logger.LogInformation("{Worker}: {Count} procesados", GetType().Name, done);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning(ex, "{Worker}: la pasada falló; se reintenta en {Every}", GetType().Name, Every);
            }
        }
    }
}
