namespace Lanverex.Contracts;

/// <summary>
/// Probador de la dirección del servidor en la pantalla de conexión.
/// </summary>
public interface IConnectionProbe
{
    /// <summary>
    /// Prueba una dirección (IP, nombre o URL completa) y dice si responde
    /// un servidor Lanverex. Cada paso del intento se avisa por
    /// <paramref name="progress"/>.
    /// </summary>
    Task<ProbeResult> ProbeAsync(string input, Action<ProbeStep>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Consulta la información del servidor en una dirección concreta, sin probarla.
    /// </summary>
    Task<ServerInfoDto> QuickInfoAsync(Uri address, CancellationToken ct = default);
}
