using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanverex.Licensing;

/// <summary>
/// Lo que la app le envía al servidor en la activación.
/// </summary>
public sealed record ActivationRequest
{
    /// <summary>
    /// System.Text.Json rejects a request missing any required member; the nullable ones may be
    /// absent and stay null.
    /// </summary>
    public required Guid InstallationId { get; init; }

    public required string Fingerprint { get; init; }

    public required string MachineName { get; init; }

    public required string AppVersion { get; init; }

    public required DateTime RequestedUtc { get; init; }

    public string? LicenseKey { get; init; }

    /// <summary>
    /// Datos del local. Opcionales.
    /// </summary>
    public string? BusinessName { get; init; }

    public string? Email { get; init; }

    public string? Phone { get; init; }
}
