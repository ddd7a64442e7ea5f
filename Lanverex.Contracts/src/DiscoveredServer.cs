namespace Lanverex.Contracts;

/// <summary>
/// An installation found running on the network. <paramref name="ServerId" /> rides
/// along so the client can tell it hasn't connected to this one before.
/// </summary>
public sealed record DiscoveredServer(string Name, string Url, string? ServerId = null);
