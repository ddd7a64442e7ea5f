namespace Lanverex.Contracts;

/// <summary>Cliente de producción — productos con receta (hijos/insumos) y producción
/// manual. Todo corre en el server; misma interfaz en modos integrado y cliente/servidor.</summary>
public interface IProductionClient
{
    /// <summary>Productos con receta que se pueden producir, con su costo actual.</summary>
    Task<IReadOnlyList<ProducibleDto>> GetProduciblesAsync(CancellationToken ct = default);

    /// <summary>Decisión fría de producción (nada se escribe) — para avisar ANTES de llamar a
    /// <see cref="ProduceAsync"/>.</summary>
    Task<ProductionPreviewDto> PreviewProductionAsync(ProduceRequest request, CancellationToken ct = default);

    /// <summary>Inicia una producción preliminar (Status 0) — el descuento, costo y
    /// trazabilidad ocurren recién al confirmar.</summary>
    Task<ProductionDto> ProduceAsync(ProduceRequest request, CancellationToken ct = default);

    /// <summary>Producciones en [<paramref name="from"/>, <paramref name="to"/>
    /// inclusive].</summary>
    Task<IReadOnlyList<ProductionDto>> GetProductionsAsync(DateOnly from, DateOnly to,
        CancellationToken ct = default);
}
