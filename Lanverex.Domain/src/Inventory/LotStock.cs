using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Stock of a lot per warehouse. <see cref="Quantity"/> may go negative.
/// </summary>
public class LotStock
{
    public LotStock(Guid lotId, Guid warehouseId)
    {
        LotId = lotId;
        WarehouseId = warehouseId;
    }

    private LotStock() { }

    public Guid LotId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public decimal Quantity { get; private set; }

    /// <summary>
    /// The delta is not checked. Positive values add stock, negative values remove it, and the
    /// result may fall below zero.
    /// </summary>
    public void Apply(decimal delta) => Quantity += delta;
}
