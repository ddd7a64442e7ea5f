/*
 * A restaurant change enum and a constant header name, X-Lanverex-Live.
 */
namespace Lanverex.Contracts;

public enum RestaurantChange
{
    Floor = 1,
    Kitchen = 2,
    Menu = 3,
    ItemReady = 4,
    Delivery = 5,
}

public static class RestaurantLiveHeaders
{
    public const string Connection = "X-Lanverex-Live";
}
