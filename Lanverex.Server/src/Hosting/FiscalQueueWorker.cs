using Lanverex.Application.Fiscal;

namespace Lanverex.Server.Hosting;

/// <summary>
/// Transmits the electronic invoices waiting for the provider (<see cref="FiscalService.ProcessQueueAsync"/>):
/// those whose retry time came, and those whose send died midway. A provider that is down leaves
/// them queued for the next pass.
/// </summary>
public sealed class FiscalQueueWorker(IServiceScopeFactory scopes, ILogger<FiscalQueueWorker> logger)
    : ScopedLoopWorker(scopes, logger)
{
    protected override TimeSpan Every => TimeSpan.FromSeconds(30);

    protected override Task<int> RunOnceAsync(IServiceProvider services, CancellationToken ct) =>
        services.GetRequiredService<FiscalService>().ProcessQueueAsync(20, ct);
}
