using Lanverex.Application.Restaurant;

namespace Lanverex.Server.Hosting;

/// <summary>
/// The kitchen heartbeat: sends again the order tickets not yet printed
/// (<see cref="RestaurantService.PrintPendingAsync"/>), so a printer that hiccuped catches up.
/// </summary>
public sealed class KitchenPrintWorker(IServiceScopeFactory scopes, ILogger<KitchenPrintWorker> logger)
    : ScopedLoopWorker(scopes, logger)
{
    protected override TimeSpan Every => TimeSpan.FromSeconds(15);

    protected override Task<int> RunOnceAsync(IServiceProvider services, CancellationToken ct) =>
        services.GetRequiredService<RestaurantService>().PrintPendingAsync(ct);
}
