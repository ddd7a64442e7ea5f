namespace Lanverex.Contracts;

/// <summary>Activa o desactiva el modo restaurante de la caja.</summary>
public sealed record SetRestaurantModeRequest(bool Enabled);
