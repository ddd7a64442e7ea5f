namespace Lanverex.Contracts;

/// <summary>Retención por municipio (lista y detalle).</summary>
public sealed record RetentionDto(
    Guid Id, RetentionType Kind, string Name, decimal RatePercent, decimal MinBase, bool IsActive,
    string? TownCode = null, string? TownName = null, bool LocalToBusiness = true, string? Code = null);

/// <summary>Alta o edición de retención por municipio.</summary>
public sealed record SaveRetentionRequest(
    RetentionType Kind, string Name, decimal RatePercent, decimal MinBase, bool IsActive,
    string? TownCode = null, string? Code = null);
