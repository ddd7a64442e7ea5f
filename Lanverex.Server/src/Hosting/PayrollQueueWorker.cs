using Lanverex.Application.Payroll;

namespace Lanverex.Server.Hosting;

/// <summary>Transmits the electronic payroll documents whose retry time came (<see cref="PayrollElectronicService.ProcessQueueAsync"/>).</summary>
public sealed class PayrollQueueWorker(IServiceScopeFactory scopes, ILogger<PayrollQueueWorker> logger)
    : ScopedLoopWorker(scopes, logger)
{
    protected override TimeSpan Every => TimeSpan.FromMinutes(1);

    protected override Task<int> RunOnceAsync(IServiceProvider services, CancellationToken ct) =>
        services.GetRequiredService<PayrollElectronicService>().ProcessQueueAsync(20, ct);
}
