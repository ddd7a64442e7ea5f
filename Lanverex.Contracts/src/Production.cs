namespace Lanverex.Contracts;

/// <summary>Un producto que se puede producir — tiene una receta (hijos o insumos). Misma id
/// que <see cref="ProductDto.Id"/>.</summary>
public record ProducibleDto(Guid Id, string ItemNo, string Name, decimal Cost, int SalesUnitOfMeasureCode);

/// <summary>Inicia una producción preliminar — el descuento, el costo y la traza sólo ocurren
/// al confirmar.</summary>
public record ProduceRequest(Guid ProductId, decimal Quantity, Guid? BranchId = null,
    bool ForceUnavailableKitchen = false, string? Reference = null);

/// <summary>Decisión fría de producción para la UI — <see cref="IProductionClient.PreviewProductionAsync"/>.
/// <see cref="AffectedChildren"/> lista sólo los hijos afectados, no el catálogo entero.</summary>
public record ProductionPreviewDto(Guid ProductId, decimal Quantity,
    IReadOnlyList<BoardingMissingLineDto> AffectedChildren, string Verdict);

/// <summary>Una producción — <see cref="Number"/> en blanco mientras <see cref="Status"/> sea 0
/// (Preliminar); se numera recién al confirmar.</summary>
public record ProductionDto(Guid Id, string Number, DateTime TransactionDate,
    Guid ProductId, string ProductName, decimal Quantity, decimal UnitCost,
    Guid? BranchId, bool ForceUnavailableKitchen, string? Reference,
    int Status, DateTime? FinalizedAt, string? FinalizedBy,
    IReadOnlyList<ProductionLineDto> Lines)
{
    /// <summary>Computado, no persistido: se arma a partir de <see cref="Status"/>.</summary>
    public IReadOnlyList<string> Actions => Status == 0 ? ["finalize"] : Array.Empty<string>();
}

/// <summary>
/// This is one recipe child inside ProductionDto.Lines. While the production's Status is 0, these
/// lines exist before any stock is discounted, because the discount happens only when the
/// production is confirmed.
/// </summary>
public record ProductionLineDto(Guid ProductId, string ProductName,
    decimal QuantityRequired, decimal QuantityBackflushed, decimal NetQuantity);
