namespace Lanverex.Domain.Inventory;

/// <summary>
/// Existencia de un producto en una bodega específica.
/// </summary>
public class StockLevel
{
    private StockLevel()
    {
    }

    public StockLevel(Guid productId, Guid warehouseId)
    {
        ProductId = productId;
        WarehouseId = warehouseId;
    }

    public Guid ProductId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public decimal Quantity { get; private set; }

    /// <summary>
    /// Signed delta: +5 then -8 leaves -3; nothing here keeps the balance from going below zero.
    /// </summary>
    internal void Apply(decimal delta)
    {
        Quantity += delta;
    }
}
