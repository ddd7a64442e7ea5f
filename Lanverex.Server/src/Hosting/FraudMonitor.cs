using Lanverex.Application.Retail;

namespace Lanverex.Server.Hosting;

/// <summary>
/// Runs the fraud sweep (<see cref="FraudService.CheckAsync"/>) over the open shifts and those closed
/// in the last 24 hours; what passes the business's limits stays as an alert.
/// </summary>
public sealed class FraudMonitor(IServiceScopeFactory scopes, ILogger<FraudMonitor> logger)
    : ScopedLoopWorker(scopes, logger)
{
    protected override TimeSpan Every => TimeSpan.FromMinutes(15);

    protected override TimeSpan FirstDelay => TimeSpan.FromMinutes(2);

    protected override Task<int> RunOnceAsync(IServiceProvider services, CancellationToken ct) =>
        services.GetRequiredService<FraudService>().CheckAsync(ct);
}
