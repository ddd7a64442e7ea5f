using Lanverex.Application.Retail;

namespace Lanverex.Server.Hosting;

/// <summary>Reports to the digital printer the documents whose retry time came (<see cref="DigitalPrinterService.ProcessQueueAsync"/>).</summary>
public sealed class DigitalPrinterQueueWorker(IServiceScopeFactory scopes, ILogger<DigitalPrinterQueueWorker> logger)
    : ScopedLoopWorker(scopes, logger)
{
    protected override TimeSpan Every => TimeSpan.FromSeconds(30);

    protected override Task<int> RunOnceAsync(IServiceProvider services, CancellationToken ct) =>
        services.GetRequiredService<DigitalPrinterService>().ProcessQueueAsync(20, ct);
}
