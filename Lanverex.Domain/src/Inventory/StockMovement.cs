/*
 * Records each inventory movement together with the stock balance and the product's average cost
 * as they stand once the movement is applied. Record checks the quantity and product, updates the
 * product's weighted average first when the movement is a costed entry, then applies the signed
 * quantity to the StockLevel, and only then builds the movement from those new values.
 * RecordCostCorrection changes only the product cost and writes a movement with zero quantity. The
 * two static helpers compute the average after an entry or after a return.
 */
using System;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

public class StockMovement : Entity, IImmutableDocument
{
    private StockMovement()
    {
        DocumentNumber = string.Empty;
    }

    private StockMovement(DateTime occurredUtc, Guid productId, Guid warehouseId, MovementType type,
        decimal quantity, decimal unitCost, decimal balanceQuantity, decimal averageCost,
        string documentNumber, Guid? documentId, string? reason, Guid userId)
    {
        OccurredUtc = occurredUtc;
        ProductId = productId;
        WarehouseId = warehouseId;
        Type = type;
        Quantity = quantity;
        UnitCost = unitCost;
        BalanceQuantity = balanceQuantity;
        AverageCost = averageCost;
        DocumentNumber = documentNumber;
        DocumentId = documentId;
        Reason = reason;
        UserId = userId;
    }

    public DateTime OccurredUtc { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public MovementType Type { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal UnitCost { get; private set; }
    public decimal BalanceQuantity { get; private set; }
    public decimal AverageCost { get; private set; }
    public string DocumentNumber { get; private set; }
    public Guid? DocumentId { get; private set; }
    public string? Reason { get; private set; }
    public Guid UserId { get; private set; }
    public Guid? LotId { get; private set; }

    /// <summary>
    /// The sign of signedQuantity gives the direction: positive adds stock and negative removes it.
    /// </summary>
    public static StockMovement Record(Product product, StockLevel level, MovementType type,
        decimal signedQuantity, decimal? entryUnitCost, DateTime occurredUtc, string documentNumber,
        Guid? documentId, string? reason, Guid userId, decimal? exitUnitCost = null, Guid? lotId = null,
        decimal? totalQuantityBefore = null)
    {
        if (signedQuantity == 0) throw new DomainException("inventory.zero_quantity", "La cantidad del movimiento no puede ser cero.");
        if (level.ProductId != product.Id) throw new InvalidOperationException("Existencia de otro producto.");

        decimal unitCost;
        // Only a positive quantity with an entry cost changes the average; any other movement
        // keeps the product cost and records exitUnitCost, or the current cost when that is null.
        if (signedQuantity > 0 && entryUnitCost.HasValue)
        {
            unitCost = entryUnitCost.Value;
            if (unitCost < 0) throw new DomainException("inventory.cost_negative", "El costo no puede ser negativo.");
            // El costo medio general compara las existencias globales (no las del almacén):
            // en una sola bodega se calcula exactamente igual que antes.
            product.SetCost(AverageCostAfterEntry(totalQuantityBefore ?? level.Quantity, product.Cost, signedQuantity, unitCost));
        }
        else unitCost = exitUnitCost ?? product.Cost;

        // Applied after the average is computed, because AverageCostAfterEntry needs the quantity
        // from before the entry.
        level.Apply(signedQuantity);
        return new StockMovement(occurredUtc, product.Id, level.WarehouseId, type, signedQuantity, unitCost,
            level.Quantity, product.Cost, documentNumber, documentId, reason, userId) { LotId = lotId };
    }

    /// <summary>Corrige el costo medio de una compra ya recibida, cerrando la brecha
    /// del flete que el ingreso no conoció. No mueve existencias: las unidades siguen allí.</summary>
    public static StockMovement RecordCostCorrection(Product product, StockLevel level,
        decimal newAverage, decimal unitCost, DateTime occurredUtc, string documentNumber,
        Guid? documentId, string? reason, Guid userId)
    {
        if (level.ProductId != product.Id) throw new InvalidOperationException("Existencia de otro producto.");
        // Rounded to four decimals and never below zero, whatever newAverage is.
        product.SetCost(Math.Max(0m, decimal.Round(newAverage, 4)));
        // Zero quantity is written directly here, bypassing the zero check in Record.
        return new StockMovement(occurredUtc, product.Id, level.WarehouseId, MovementType.PurchaseCorrection,
            0m, unitCost, level.Quantity, product.Cost, documentNumber, documentId, reason, userId);
    }

    /// <summary>Costo medio después de una devolución de venta: vuelven unidades a su costo original.</summary>
    public static decimal AverageCostAfterReturn(decimal currentQuantity, decimal currentAverage,
        decimal returnedQuantity, decimal returnedCost)
    {
        // Example: 10 units at 6 and 2 returned at 5 give (60 − 10) / 8 = 6.25.
        var remaining = currentQuantity - returnedQuantity;
        // With no remaining or no current stock, the average stays unchanged.
        if (remaining <= 0 || currentQuantity <= 0) return currentAverage;
        var average = (currentQuantity * currentAverage - returnedQuantity * returnedCost) / remaining;
        // A negative result keeps the old average.
        return average < 0 ? currentAverage : Math.Round(average, 4);
    }

    /// <summary>Costo medio ponderado.</summary>
    public static decimal AverageCostAfterEntry(decimal currentQuantity, decimal currentAverage,
        decimal entryQuantity, decimal entryCost)
    {
        // With no stock, or negative stock, the entry cost becomes the new average and the prior
        // average is ignored.
        if (currentQuantity <= 0) return Math.Round(entryCost, 4);
        var total = currentQuantity + entryQuantity;
        // Example: 10 at 5 plus 30 at 7 gives (50 + 210) / 40 = 6.5.
        return Math.Round((currentQuantity * currentAverage + entryQuantity * entryCost) / total, 4);
    }
}
