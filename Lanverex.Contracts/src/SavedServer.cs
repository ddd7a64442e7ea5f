namespace Lanverex.Contracts;

/// <summary>Un servidor al que una terminal se ha conectado alguna vez.</summary>
public sealed record SavedServer(
    string Name,
    Uri Address,
    string ServerId,
    DateTime LastUsedUtc);
