namespace Lanverex.Client;
/// <summary>
/// Encabezados extra para los pedidos REST del cliente. Mantiene a
/// <see cref="LanverexApiClient"/> ajeno al hub SignalR (ver
/// <see cref="RestaurantLiveHeader"/>): el host registra los decoradores que correspondan.
/// </summary>
public interface IApiRequestDecorator
{
    /// <summary>
    /// A get may return a different set each time. An empty sequence adds no headers.
    /// </summary>
    IEnumerable<KeyValuePair<string, string>> Headers { get; }
}
