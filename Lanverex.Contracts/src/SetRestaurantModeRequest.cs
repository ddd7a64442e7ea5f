namespace Lanverex.Contracts;

/// <summary>Activa o desactiva el modo restaurante de la caja (BKL-104).</summary>
public sealed record SetRestaurantModeRequest(bool Enabled);
