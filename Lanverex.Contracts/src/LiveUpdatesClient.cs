namespace Lanverex.Contracts;

/// <summary>Actualizaciones en vivo de todo el restaurante. Un solo canal: una
/// caseta suscrita a la comanda recibe los cambios de las mesas también.</summary>
public interface IRestaurantLive : IAsyncDisposable
{
    /// <summary>Hay un cambio. Suscribirse es seguro aunque la conexión caiga — la app
    /// se sigue refrescando por su reloj de reconciliación.</summary>
    event Func<RestaurantChange, Task>? Changed;

    /// <summary>
    /// Connected may be false while Changed stays subscribed. The app keeps refreshing through its
    /// reconciliation timer.
    /// </summary>
    bool Connected { get; }

    /// <summary>
    /// Events arrive on Changed only after this call.
    /// </summary>
    Task StartAsync(CancellationToken ct = default);
}
