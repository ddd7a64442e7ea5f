namespace Lanverex.Tunnel;

/// <summary>Lo que el Vigía guarda: cómo conectarse al relevo y hasta cuándo vale.</summary>
public sealed record ConnectorPass(string Token, Uri RelayUri, DateTime ExpiresUtc);
