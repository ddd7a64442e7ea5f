using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Tope mínimo / máximo de un producto en una bodega concreta.
/// </summary>
public class StockPolicy : Entity
{
    private StockPolicy()
    {
    }

    public StockPolicy(Guid productId, Guid warehouseId)
    {
        // Guid.Empty means nothing was chosen.
        if (productId == Guid.Empty)
            throw new DomainException("stock_policy.product", "Elija el producto.");
        if (warehouseId == Guid.Empty)
            throw new DomainException("stock_policy.warehouse", "Elija la bodega.");

        ProductId = productId;
        WarehouseId = warehouseId;
    }

    public Guid ProductId { get; private set; }
    public Guid WarehouseId { get; private set; }

    /// <summary>Nulo = en esta bodega ese extremo lo da el producto, no un límite propio.</summary>
    public decimal? MinStock { get; private set; }

    /// <summary>Nulo = en esta bodega ese extremo lo da el producto, no un límite propio.</summary>
    public decimal? MaxStock { get; private set; }

    public void Update(decimal? minStock, decimal? maxStock, Product product)
    {
        if (minStock is null && maxStock is null)
            throw new DomainException("stock_policy.empty",
                "Indique el mínimo, el máximo o ambos. Para volver a los del producto, elimínelo.");
        // A comparison with a null operand is false, so a limit that is left out passes this
        // check.
        if (minStock < 0 || maxStock < 0)
            throw new DomainException("stock_policy.negative", "Mínimo y máximo no pueden ser negativos.");

        // The check uses the combined limits, so it catches a conflict with the product's limit.
        // For example, product max 10 with warehouse min 15 is rejected and asks for a warehouse
        // max.
        var (min, max) = Limits(minStock, maxStock, product);
        if (min is { } mn && max is { } mx && mx < mn)
            throw new DomainException("stock_policy.max_below_min",
                maxStock is null
                    ? $"El máximo del producto ({mx:0.###}) es menor que este mínimo: indique también el máximo de la bodega."
                    : minStock is null
                        ? $"El mínimo del producto ({mn:0.###}) es mayor que este máximo: indique también el mínimo de la bodega."
                        : "El máximo no puede ser menor que el mínimo.");

        MinStock = minStock;
        MaxStock = maxStock;
    }

    /// <summary>Qué manda en esta bodega: su tope propio si lo tiene, o el del producto.</summary>
    public static (decimal? Min, decimal? Max) Effective(Product product, StockPolicy? policy) =>
        policy is null ? (product.MinStock, product.MaxStock) : Limits(policy.MinStock, policy.MaxStock, product);

    /// <summary>Cada extremo se queda con el de la bodega; el que falte lo da el producto.</summary>
    private static (decimal? Min, decimal? Max) Limits(decimal? min, decimal? max, Product product) =>
        (min ?? product.MinStock, max ?? product.MaxStock);

    /// <summary>
    /// El stock bueno: el máximo si hay uno y, si no, el doble del mínimo.
    /// 0 significa “no hay nada que comprar”.
    /// </summary>
    public static decimal Target(decimal? min, decimal? max) => max ?? (min ?? 0) * 2;
}
