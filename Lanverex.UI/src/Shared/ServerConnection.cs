using Lanverex.Contracts;
using Lanverex.UI.Theming;

namespace Lanverex.UI.Shared;

/// <summary>
/// Steps one laptop moves between businesses, kept in
/// the client entry point. `/conexion` and `/conectar` only describe or test
/// an address; this is where a chosen result becomes the address every later
/// request uses, records what the laptop now belongs to, and clears the
/// retained business data. Reading is never destructive: sales and
/// resubmissions do nothing until the operator chose.
/// </summary>
public sealed class ServerConnection(
    IServerEndpoint endpoint,
    IConnectionProbe probe,
    IServerDiscovery discovery,
    IOfflineStore store,
    ClientSession session,
    IUiPreferenceStore prefs,
    BrandState brand)
{
    /// <summary>
    /// Cleared on a switch so a register id from the previous business is never sent to the new
    /// one.
    /// </summary>
    private const string RegisterKey = "pos.register";
    private static readonly TimeSpan RecoverEvery = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Static, so the 30-second throttle applies across every instance in the process.
    /// </summary>
    private static DateTime _lastRecoverUtc = DateTime.MinValue;

    /// <summary>True when the probed server is the one this laptop already
    /// works with — the link changed, the business did not.</summary>
    public bool IsSameServer(ServerInfoDto info)
        => endpoint.BaseAddress is null
           || endpoint.ServerId is null
           || info.ServerId is null
           || endpoint.ServerId == info.ServerId;

    /// <summary>The business this laptop is working with now, for messages —
    /// the name last recorded, the address while none is known yet, or the old
    /// wording while the laptop has never worked with a business.</summary>
    public string CurrentName => endpoint.ServerName
        ?? (endpoint.BaseAddress is { } address ? ServerAddress.Display(address) : null)
        ?? "el servidor anterior";

    /// <summary>Applies one probe result. The result must already be the
    /// selected one — nothing here tests or guesses.
    ///
    /// The first address is always kept as the alternate, so the laptop has a
    /// way back to its own network when the network it roamed to disappears.
    /// Returns whether the laptop changed
    /// businesses, which is why the caller shows the "this belongs to another
    /// business" panel instead of a plain success line.</summary>
    public async Task<bool> ApplyAsync(ProbeResult result, Uri alternate)
    {
        var info = result.Info ?? throw new InvalidOperationException("La prueba no trae los datos del servidor.");
        var address = result.Address ?? throw new InvalidOperationException("La prueba no trae la dirección.");

        // The first address ever configured is never a switch. An unknown id on either side also
        // counts as the same server.
        var switched = endpoint.BaseAddress is not null && !IsSameServer(info);
        if (switched)
        {
            // Sales are tagged only when some are pending and none are tagged yet, so an earlier
            // origin is never overwritten.
            var pending = (await store.PendingAsync()).Count > 0
                          && await store.ForeignOriginAsync() is null;
            if (pending)
            {
                // Origin tagging preserves offline sales across a business switch.
                await store.SetForeignOriginAsync(CurrentName);
            }
            // Retained business data belongs to the business the laptop worked with.
            await store.ClearServerDataAsync();
            await prefs.SetAsync(RegisterKey, "");
            // Signing out forces a fresh login against the new business.
            session.SignOut($"Este equipo ahora trabaja con {info.BusinessName ?? ServerAddress.Display(address)}. Ingrese de nuevo.");
        }

        // This runs for both a switch and a plain link change, and it always records the caller's
        // alternate.
        endpoint.Remember(address, alternate, info.ServerId, info.BusinessName);
        // Runs after Remember so the brand is read from the newly recorded server.
        await brand.ReloadAsync();
        return switched;
    }

    /// <summary>Records the identity learned after a data request served the
    /// same business. A confirmed data call proved the address without ever
    /// sharing the "identity" field with /me.
    /// When the business id differs, pending offline sales are first tagged
    /// with the previous business's name; the new identity is then recorded.
    /// </summary>
    public async Task AdoptAsync(ServerInfoDto info)
    {
        // Fixed endpoints and replies without an id leave the stored identity untouched.
        if (!endpoint.IsConfigurable || info.ServerId is null)
        {
            return;
        }

        // Tagging applies only when a previous id was known; a first identity needs none.
        if (endpoint.ServerId is var known && known is not null && known != info.ServerId)
        {
            var pending = (await store.PendingAsync()).Count > 0
                          && await store.ForeignOriginAsync() is null;
            if (pending)
            {
                // Origin tagging must run before the id changes, or the sales are lost.
                await store.SetForeignOriginAsync(CurrentName);
            }
        }

        // Written only on a real change, so repeated confirmations cost nothing.
        if (endpoint.ServerId != info.ServerId || endpoint.ServerName != info.BusinessName)
        {
            endpoint.SetIdentity(info.ServerId, info.BusinessName);
        }
    }

    /// <summary>
    /// Recovers the last known business when its network returns.
    /// Runs at most every 30s: tries the stored alternate,
    /// then re-discovers the SAME business by its id — a different business is
    /// never restored, that is a switch the operator must choose.
    /// </summary>
    public async Task<bool> TryRecoverAsync(CancellationToken ct = default)
    {
        if (!endpoint.IsConfigurable || endpoint.BaseAddress is null
            || DateTime.UtcNow - _lastRecoverUtc < RecoverEvery)
        {
            return false;
        }
        // Stamped before probing, so a failed attempt still waits the full 30 seconds.
        _lastRecoverUtc = DateTime.UtcNow;

        // An alternate whose id matches, or either id unknown, is taken back without discovery.
        if (endpoint.AlternateAddress is { } alternate
            && await probe.QuickInfoAsync(alternate, ct) is { } alt
            && Matches(alt))
        {
            // Swap so the current address again leads the order.
            endpoint.SwapAddresses();
            return true;
        }

        // Without a known id, discovery cannot tell this business from another, so nothing is
        // recovered.
        if (endpoint.ServerId is not { } id)
        {
            return false;
        }
        IReadOnlyList<DiscoveredServer> found;
        try
        {
            // A two-second discovery window.
            found = await discovery.DiscoverAsync(TimeSpan.FromSeconds(2), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates. Any other discovery failure just means nothing was
            // recovered this round.
            return false;
        }
        // The first candidate that parses and confirms its identity wins. The rest are not probed.
        foreach (var candidate in found.Where(s => s.ServerId == id))
        {
            if (!Uri.TryCreate(candidate.Url, UriKind.Absolute, out var url))
            {
                // A malformed advertised URL is skipped rather than failing the round.
                continue;
            }
            if (await probe.QuickInfoAsync(url, ct) is { } info && Matches(info))
            {
                // The existing alternate is kept, so the way back stays available.
                endpoint.Remember(url, endpoint.AlternateAddress, info.ServerId, info.BusinessName);
                return true;
            }
        }
        return false;
    }

    /// <summary>The same business answering — name changes are adopted silently,
    /// a different business id recovers nothing.</summary>
    private bool Matches(ServerInfoDto info)
        => endpoint.ServerId is null
           || info.ServerId is null
           || info.ServerId == endpoint.ServerId;

}
