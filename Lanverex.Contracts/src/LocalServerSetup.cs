namespace Lanverex.Contracts;

/// <summary>
/// Configurar el servidor local tras la instalación. Lo implementa quien sepa hacerlo;
/// donde no, <see cref="IsAvailable"/> lo dice.
/// </summary>
public interface ILocalServerSetup
{
    /// <summary>
    /// Check before offering setup; where false, the reconfigure option should not be shown.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>Asegura que el servidor atiende en <paramref name="httpPort"/>.</summary>
    Task<LocalServerSetupResult> ReconfigureAsync(int httpPort, CancellationToken ct = default);
}

/// <param name="Address">La dirección ya corregida, si cambió lo que pidieron.</param>
public sealed record LocalServerSetupResult(bool Succeeded, string? Error, Uri? Address = null);

/// <summary>Se usa donde no se gestiona una instalación Windows.</summary>
public sealed class NoLocalServerSetup : ILocalServerSetup
{
    public bool IsAvailable => false;

    /// <summary>
    /// Always fails with no address, ignoring the port and the token.
    /// </summary>
    public Task<LocalServerSetupResult> ReconfigureAsync(int httpPort, CancellationToken ct = default)
        => Task.FromResult(new LocalServerSetupResult(
            false, "No hay un servidor instalado en este equipo.", null));
}
