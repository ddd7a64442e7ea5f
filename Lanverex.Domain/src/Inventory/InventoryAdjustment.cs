using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Reconciliación de inventario — igual a la equivalente de POSS.
///
/// Se aplica para ajustar el existente a lo que arroja un conteo físico. No
/// guarda el resultado: guarda la diferencia respecto al estado actual del
/// producto, y el movimiento resultante deja en el historial también cuánto
/// había antes y cuánto quedó después.
///
/// Es un documento aparte de la devolución porque el origen es opuesto: la
/// devolución acredita a un tercero; el ajuste solo toca el existente. Tiene
/// sentido ver las dos pestañas juntas, que es lo que POSS hace.
/// </summary>
public class InventoryAdjustment : Entity, IImmutableDocument
{
    private readonly List<InventoryAdjustmentLine> _lines = new();

    private InventoryAdjustment() { Number = string.Empty; }

    public InventoryAdjustment(string number, DateTime occurredUtc, AdjustmentReason reason,
        string? notes, Guid userId)
    {
        // Only the Other reason demands notes. Notes are trimmed but not nulled, so
        // whitespace-only notes on another reason end up as an empty string.
        if (reason == AdjustmentReason.Other && string.IsNullOrWhiteSpace(notes))
            throw new DomainException("adjustment.notes_required", "Explique el motivo del ajuste.");

        Number = number;
        OccurredUtc = occurredUtc;
        Reason = reason;
        Notes = notes?.Trim();
        UserId = userId;
    }

    public string Number { get; private set; }
    public DateTime OccurredUtc { get; private set; }
    public AdjustmentReason Reason { get; private set; }
    public string? Notes { get; private set; }
    public Guid UserId { get; private set; }
    public Guid? WarehouseId { get; private set; }

    /// <summary>
    /// Optional and set after construction; a second call replaces the warehouse.
    /// </summary>
    public void SetWarehouse(Guid warehouseId) => WarehouseId = warehouseId;

    public IReadOnlyCollection<InventoryAdjustmentLine> Lines => _lines;

    public void AddLine(Product product, decimal quantityDelta)
    {
        // Only zero is rejected; the sign is the direction, e.g. +3 adds three units and -2
        // removes two.
        if (quantityDelta == 0)
            throw new DomainException("adjustment.zero", "La cantidad del ajuste no puede ser cero.");

        // Line numbers run from 1 in insertion order. The line copies the product's current Cost,
        // so later cost changes do not revalue it.
        _lines.Add(new InventoryAdjustmentLine(Id, _lines.Count + 1, product.Id, product.Code, product.Name,
            quantityDelta, product.Cost));
    }
}

/// <summary>
/// A snapshot of the product's code, name and cost at the time of the adjustment.
/// </summary>
public class InventoryAdjustmentLine
{
    private InventoryAdjustmentLine() { ProductCode = ProductName = string.Empty; }

    internal InventoryAdjustmentLine(Guid adjustmentId, int lineNo, Guid productId, string code,
        string name, decimal quantityDelta, decimal unitCost)
    {
        AdjustmentId = adjustmentId;
        LineNo = lineNo;
        ProductId = productId;
        ProductCode = code;
        ProductName = name;
        QuantityDelta = quantityDelta;
        // El costo con que se valoriza el movimiento. Se toma del producto.
        UnitCost = unitCost;
    }

    public Guid AdjustmentId { get; private set; }
    public int LineNo { get; private set; }
    public Guid ProductId { get; private set; }
    public string ProductCode { get; private set; }
    public string ProductName { get; private set; }

    /// <summary>Positivo entra, negativo sale.</summary>
    public decimal QuantityDelta { get; private set; }

    public decimal UnitCost { get; private set; }
}
