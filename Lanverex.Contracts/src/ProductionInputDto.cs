namespace Lanverex.Contracts;

/// <summary>One raw input line plus its current unit cost and extended total.</summary>
public sealed record ProductionInputDto(
    Guid ProductId,
    string Code,
    string Name,
    string Unit,
    decimal Quantity,
    decimal Available,
    decimal UnitCost,
    decimal Total);
