namespace Lanverex.Contracts;

/// <summary>Estado Lanverex Remoto (cuenta owner en el Panel).</summary>
public sealed record RemoteDashboardDto(
    bool PanelConfigured,
    bool Enabled,
    string? OwnerName,
    string? OwnerEmail,
    string? OwnerUrl,
    DateTime? LastPushUtc,
    string? LastError);

/// <summary>
/// The password goes one way only; RemoteDashboardDto carries no password field to return it.
/// </summary>
public sealed record SaveRemoteDashboardRequest(
    string OwnerName,
    string OwnerEmail,
    string Password);
