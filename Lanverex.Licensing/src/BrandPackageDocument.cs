using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanverex.Licensing;

/// <summary>
/// A distributor's visual identity.
/// </summary>
public sealed record BrandPackageDocument
{
    /// <summary>
    /// Record equality compares Assets by reference, not contents, so packages with identical
    /// assets may still compare unequal.
    /// </summary>
    public required Guid PackageId { get; init; }

    public required int Version { get; init; }

    /// <summary>
    /// The brand.json document, kept as an opaque string.
    /// </summary>
    public required string BrandJson { get; init; }

    /// <summary>
    /// Relative path → file content.
    /// </summary>
    public required IReadOnlyDictionary<string, string> Assets { get; init; }
}
