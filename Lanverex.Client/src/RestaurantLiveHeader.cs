namespace Lanverex.Client;
/// <summary>
/// Anexa al REST el identificador de conexión SignalR: así el servidor sabe qué
/// conexión originó el cambio y la omite al avisar. Si no hay hub (modo sin
/// servidor), los pedidos van sin encabezado y se avisa a todos.
/// </summary>
public sealed class RestaurantLiveHeader(RestaurantLiveConnection current) : IApiRequestDecorator
{
    public IEnumerable<KeyValuePair<string, string>> Headers
    {
        get
        {
            // Read on every get, so a reconnect's new id applies from the next request. The local
            // keeps the null check and the use on the same value.
            var id = current.Id;
            return id is null ? [] : [new KeyValuePair<string, string>("X-Lanverex-Live", id)];
        }
    }
}
