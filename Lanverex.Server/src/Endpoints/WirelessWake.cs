/*
 * Primes a cache of Wake-on-LAN packet targets from an admin POST. Candidates from the body go to
 * IWakeTargetCache.RefreshAsync together with a factory for pre-bound UDP sockets. The handler
 * answers with a summary of what was cached. Cancellation and the listed database, I/O, security,
 * timeout and parsing exceptions become 503 with a fixed error body; any other exception
 * propagates.
 */
using System.Data.Common;
using System.Net;
using System.Net.Sockets;
using System.Security;
using Microsoft.Extensions.Options;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Candidates may be null, and so may the whole body; both cases reach the cache as an empty
/// candidate list.
/// </summary>
public sealed record WakePrimeRequest(IReadOnlyList<WakeOnLanRequest>? Candidates);

/// <summary>
/// Precomputes the database's Wake-on-WLAN target while its full runtime is awake.
/// A wake request then reads cached bytes and emits UDP synchronously: no PostgreSQL
/// command, no JSON work, and no allocations on the packet path.
/// </summary>
public static class WirelessWake
{
    public static IEndpointRouteBuilder MapWirelessWakeEndpoint(this IEndpointRouteBuilder routes)
    {
        routes.MapPost("/api/admin/wake-on-lan/prime", PrimeAsync);
        return routes;
    }

    private static async Task<IResult> PrimeAsync(
        WakePrimeRequest? request,
        IWakeTargetCache cache,
        IOptions<ServerOptions> options,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        WakePacketTarget[] targets;
        try
        {
            // A socket factory is passed rather than a socket, so the cache can open a ready
            // socket whenever it needs one.
            targets = await cache.RefreshAsync(
                request?.Candidates ?? [],
                CreateSynchronousSocket,
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            loggerFactory.CreateLogger(typeof(WirelessWake)).LogWarning(
                "WoWLAN target priming was canceled before the cache was updated");
            return Results.Json(new { error = "wake_prime_failed" }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (Exception exception) when (exception is DbException or IOException or SecurityException or TimeoutException or ArgumentException or FormatException or OverflowException)
        {
            loggerFactory.CreateLogger(typeof(WirelessWake)).LogWarning(
                exception,
                "WoWLAN target priming failed for {CandidateCount} candidate(s)",
                request?.Candidates?.Count ?? 0);
            return Results.Json(new { error = "wake_prime_failed" }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        // Only subnet-derived targets contribute addresses, and each list is deduplicated.
        // Example: three targets, two derived on the same interface, give a count of 3 with one
        // local and one broadcast address. The port is the configured ListenPort, and the last
        // list is always empty.
        return Results.Ok(new WakeTargetCacheSummary(
                targets.Length,
                options.Value.ListenPort,
                targets.Where(target => target.IsSubnetDerived).Select(target => target.LocalAddress.ToString()).Distinct().ToArray(),
                targets.Where(target => target.IsSubnetDerived).Select(target => target.BroadcastAddress.ToString()).Distinct().ToArray(),
                []));
    }

    private static Socket CreateSynchronousSocket()
    {
        // ExclusiveAddressUse has to be set here, before Bind, because a bound socket rejects
        // changes to it.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            EnableBroadcast = true,
            ExclusiveAddressUse = false
        };
        socket.ReceiveTimeout = Timeout.Infinite;

        // Wake does not need a fixed local port. Bind the IPv4 wildcard after
        // EnableBroadcast so the primed socket is ready once a wake becomes time critical.
        socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        return socket;
    }
}
