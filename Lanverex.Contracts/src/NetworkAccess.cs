namespace Lanverex.Contracts;

/// <summary>
/// Qué hay hoy para que la red pueda llegar al servidor. Se lee y se cambia donde corre
/// el servidor — en el mismo equipo, no por la red; abrir el
/// acceso para los demás es justamente lo que hay allí que cambiar.
/// </summary>
public sealed record NetworkAccessStatus(
    int Port,
    bool Listening,
    bool RuleExists,
    bool RuleEnabled,
    bool AnyNetwork,
    IReadOnlyList<string> Addresses,
    string? Error = null);

/// <summary>
/// Acceso de red local al servidor. Lo implementa quien sabe gestionar una instalación
/// Windows; hasta entonces no y <see cref="IsAvailable"/> lo
/// dice, para no enseñarle al usuario unos controles que no harían nada.
/// </summary>
public interface ILocalNetworkAccess
{
    /// <summary>
    /// Check before showing network controls; false means they would change nothing.
    /// </summary>
    bool IsAvailable { get; }

    Task<NetworkAccessStatus> GetStatusAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the setup result shape; Address comes back only when what was asked changed.
    /// </summary>
    Task<LocalServerSetupResult> SetAnyNetworkAsync(bool anyNetwork, CancellationToken ct = default);
}

/// <summary>Se usa donde no se gestiona una instalación Windows.</summary>
public sealed class NoLocalNetworkAccess : ILocalNetworkAccess
{
    public bool IsAvailable => false;

    /// <summary>
    /// Port 0 and no addresses mean nothing known; show Error instead of the flags.
    /// </summary>
    public Task<NetworkAccessStatus> GetStatusAsync(CancellationToken ct = default)
        => Task.FromResult(new NetworkAccessStatus(
            0, false, false, false, false, Array.Empty<string>(),
            "No hay un servidor instalado en este equipo."));

    /// <summary>
    /// Always fails and changes nothing, whatever anyNetwork asks.
    /// </summary>
    public Task<LocalServerSetupResult> SetAnyNetworkAsync(bool anyNetwork, CancellationToken ct = default)
        => Task.FromResult(new LocalServerSetupResult(
            false, "No hay un servidor instalado en este equipo.", null));
}
