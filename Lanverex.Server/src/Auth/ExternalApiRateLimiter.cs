using System.Collections.Concurrent;

namespace Lanverex.Server.Auth;

/// <summary>
/// The per-integration request budget of the external API: at most the integration's
/// <c>RatePerMinute</c> calls in each clock minute. Kept in memory; a restart starts the counts again.
/// </summary>
public sealed class ExternalApiRateLimiter(TimeProvider time)
{
    private readonly ConcurrentDictionary<Guid, (long Minute, int Count)> windows = new();

    /// <summary>Counts one call; false once the integration used up this minute's budget.</summary>
    public bool TryAcquire(Guid integrationId, int perMinute)
    {
        var minute = time.GetUtcNow().ToUnixTimeSeconds() / 60;
        var now = windows.AddOrUpdate(integrationId, (minute, 1),
            (_, w) => w.Minute == minute ? (minute, w.Count + 1) : (minute, 1));
        return perMinute <= 0 || now.Count <= perMinute;
    }
}
