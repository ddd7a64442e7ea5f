namespace Lanverex.Client;
/// <summary>El identificador de la conexión SignalR de este proceso.</summary>
public sealed class RestaurantLiveConnection
{
    /// <summary>
    /// Null while there is no live hub connection. RestaurantLiveClient sets and clears it.
    /// </summary>
    public string? Id { get; set; }
}
