namespace Lanverex.Contracts;

/// <summary>Un servidor encontrado en la red — su dirección para el cliente y su
/// creador.</summary>
public sealed record DiscoveredServer(string BaseUrl, string? Creator);
