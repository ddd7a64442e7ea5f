namespace Lanverex.Contracts;

/// <summary>
/// Lo que *se consumirá* al producir N lotes — el modal "previsualizar".
/// </summary>
public sealed record ProductionPreviewDto(
    Guid ProductId,
    string Name,
    string Unit,
    decimal Batches,
    decimal Quantity,
    decimal RecipeYield,
    IReadOnlyList<ProductionInputDto> Inputs,
    decimal TotalCost,
    decimal UnitCost,
    bool Enough);

/// <summary>Qué y cuánto producir (`POST /api/productions`). `Batches` = cuántas veces el lote de la <c>RecipeYield</c>.</summary>
public sealed record ProduceRequest(Guid ProductId, decimal Batches, Guid? WarehouseId = null, string? Notes = null);

/// <summary>Una producción ya hecha — `GET /api/productions`.</summary>
public sealed record ProductionDto(
    Guid Id,
    string Number,                              // P0001
    DateTime OccurredUtc,
    Guid ProductId,
    string ProductCode,
    string ProductName,
    string Unit,
    decimal Batches,
    decimal Quantity,                           // los lotes × la tanda que rinde la receta
    decimal TotalCost,
    decimal UnitCost,
    string User,
    string? Notes,
    IReadOnlyList<ProductionInputDto> Inputs);

/// <summary>Qué productos/recetas puede hacer ahora mismo — `GET /api/productions/producible`.</summary>
public sealed record ProducibleDto(Guid ProductId, string Code, string Name, string Unit, decimal RecipeYield, decimal Stock);
