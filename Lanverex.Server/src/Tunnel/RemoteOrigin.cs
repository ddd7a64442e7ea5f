using Microsoft.AspNetCore.Http;
using Lanverex.Application.Abstractions;
using Lanverex.Client;

namespace Lanverex.Server.Tunnel;

/// <summary>
/// The presence of this feature alone marks a request as remote. ClientAddress is null when no
/// parseable IP came with it.
/// </summary>
public sealed record RemoteOriginFeature(string? ClientAddress);

/// <summary>
/// Recuerda si el circuito llegó por el túnel y desde qué dirección.
/// </summary>
public sealed class RemoteCircuit
{
    public bool IsRemote { get; private set; }
    public string? ClientAddress { get; private set; }

    /// <summary>
    /// This only ever sets IsRemote to true. A later context without the feature does not clear it,
    /// so a circuit that was remote once stays remote.
    /// </summary>
    public void Capture(HttpContext? context)
    {
        var feature = context?.Features.Get<RemoteOriginFeature>();
        if (feature is null) return;
        IsRemote = true;
        ClientAddress = feature.ClientAddress;
    }
}

/// <summary>
/// Captura el origen remoto al abrirse el circuito y al levantarse su conexión.
/// </summary>
public sealed class RemoteCircuitHandler(RemoteCircuit circuit, IHttpContextAccessor accessor)
    : Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler
{
    /// <summary>
    /// It runs on open and again on every reconnection, so a circuit is marked as remote whenever
    /// one of its connections carries the feature.
    /// </summary>
    public override Task OnCircuitOpenedAsync(Microsoft.AspNetCore.Components.Server.Circuits.Circuit c, CancellationToken cancellationToken)
    {
        circuit.Capture(accessor.HttpContext);
        return Task.CompletedTask;
    }

    public override Task OnConnectionUpAsync(Microsoft.AspNetCore.Components.Server.Circuits.Circuit c, CancellationToken cancellationToken)
    {
        circuit.Capture(accessor.HttpContext);
        return Task.CompletedTask;
    }
}

public sealed class RequestOrigin(IHttpContextAccessor accessor, RemoteCircuit circuit) : IRequestOrigin
{
    private RemoteOriginFeature? Feature => accessor.HttpContext?.Features.Get<RemoteOriginFeature>();

    /// <summary>
    /// The current request's feature takes priority. Inside a circuit with no per-request feature,
    /// the captured values are used.
    /// </summary>
    public bool IsRemote => Feature is not null || circuit.IsRemote;
    public string? ClientAddress => Feature?.ClientAddress ?? circuit.ClientAddress;
}

/// <summary>Marca las llamadas a la API hechas por un origen remoto con el secreto del túnel y su IP.</summary>
public sealed class RemoteApiDecorator(IRequestOrigin origin, TunnelEndpoint tunnel) : IApiRequestDecorator
{
    public IEnumerable<KeyValuePair<string, string>> Headers
    {
        get
        {
            // Local origins add no headers, so their API calls arrive as local ones.
            if (!origin.IsRemote) yield break;
            // The secret lets RemoteOriginMiddleware treat this loopback call to the API as
            // remote.
            yield return new(TunnelEndpoint.RemoteHeader, tunnel.Secret);
            if (origin.ClientAddress is { } ip) yield return new(TunnelEndpoint.RemoteIpHeader, ip);
        }
    }
}
