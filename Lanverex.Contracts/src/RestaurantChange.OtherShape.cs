namespace Lanverex.Contracts;

/// <summary>Lo que cambió en el restaurante. La app trata todo igual: ante cualquier cambio,
/// recarga. El evento sólo existe para que el refresco caiga en el estado correcto.</summary>
public sealed record RestaurantChange(string Kind, Guid? OrderId = null);
