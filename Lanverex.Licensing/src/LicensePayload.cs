/*
 * Holds the immutable claims of one license: the customer and optional tax details, the machine
 * binding by fingerprint and optional installation id, licensed modules, terminal and site limits,
 * issue and optional expiry times, sales channel with an optional distributor and brand package
 * reference, and a serial.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanverex.Licensing;

/// <summary>
/// The claims carried by every kind of license.
/// </summary>
public sealed record LicensePayload
{
    public required Guid LicenseId { get; init; }

    public required LicenseKind Kind { get; init; }

    public required LicenseState State { get; init; }

    public required string Customer { get; init; }

    // Datos fiscales del cliente. Opcionales.
    public string? CustomerTaxId { get; init; }

    /// <summary>
    /// Nullable, so a missing value is kept apart from false.
    /// </summary>
    public bool? CustomerIsCompany { get; init; }

    public string? CustomerAddress { get; init; }

    public string? CustomerLocation { get; init; }

    public string? CustomerActivity { get; init; }

    public string? LegalRepresentative { get; init; }

    public string? LegalRepresentativeId { get; init; }

    public required string Fingerprint { get; init; }

    public Guid? InstallationId { get; init; }

    public required IReadOnlyList<string> Modules { get; init; }

    public required TerminalLimits Terminals { get; init; }

    /// <summary>
    /// Cantidad de sucursales amparadas por la licencia. Por defecto, 1.
    /// </summary>
    public int Sites { get; init; } = 1;

    public required DateTime IssuedUtc { get; init; }

    public DateTime? ExpiresUtc { get; init; }

    public required LicenseChannel Channel { get; init; }

    public Guid? DistributorId { get; init; }

    public string? DistributorName { get; init; }

    public Guid? BrandPackageId { get; init; }

    /// <summary>
    /// Matches the types of BrandPackageDocument's PackageId and Version. The two values are set
    /// independently.
    /// </summary>
    public int? BrandPackageVersion { get; init; }

    /// <summary>
    /// Not required, so it stays 0 when not given.
    /// </summary>
    public long Serial { get; init; }

    /// <summary>
    /// Derived from Kind rather than stored, so it always agrees with Kind.
    /// </summary>
    public bool IsDemo => Kind == LicenseKind.Demo;
}
