using Lanverex.Contracts;

namespace Lanverex.Application.Abstractions;

/// <summary>Per-deployment brand (name shown in the client); resolves asset files.</summary>
public interface IBrandProvider
{
    /// <summary>
    /// The brand for this deployment, as a ready DTO.
    /// </summary>
    BrandDto Current { get; }
    string ResolveAsset(string file);
}
