namespace Lanverex.Contracts;

/// <summary>Encuentra servidores Lanverex en la misma red local — una petición a la
/// dirección de difusión en el número del puerto. No depende de que el nombre de la
/// máquina se resuelva. Sólo quien ya está en la red recibe la respuesta — no es algo
/// a exponer a internet.</summary>
public interface IServerDiscovery
{
    /// <summary>Espera hasta <paramref name="timeout"/> las respuestas de los
    /// servidores — los que respondan antes, hasta que se acabe el tiempo.</summary>
    Task<IReadOnlyList<DiscoveredServer>> DiscoverAsync(TimeSpan timeout, CancellationToken ct = default);
}
