/*
 * Records for remote access: one reports availability, settings, status, address and connection
 * time; the other carries only the two settings to save.
 */
namespace Lanverex.Contracts;

public sealed record RemoteAccessDto(
    bool Available,
    bool Enabled,
    bool AllowPos,
    string Status,
    string? StatusMessage,
    string? Address,
    DateTime? ConnectedSinceUtc,
    bool RemoteSession);

public sealed record SaveRemoteAccessRequest(bool Enabled, bool AllowPos);
