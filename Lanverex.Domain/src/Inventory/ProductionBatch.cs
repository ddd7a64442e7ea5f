using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Producción — una tanda que descuenta los componentes de su fórmula y
/// incorpora el producto resultante. Igual a la producción de POSS.
///
/// Se apoya en el mismo movimiento de inventario que las compras y los
/// comprobantes: una línea por componente con la cantidad negativa, y una con
/// la positiva por el producto fabricado.
/// </summary>
public class ProductionBatch : Entity, IImmutableDocument
{
    private readonly List<ProductionLine> _lines = new();

    private ProductionBatch() { Number = ProductCode = ProductName = Unit = UserName = string.Empty; }

    public ProductionBatch(string number, DateTime occurredUtc, Guid productId, string productCode, string productName,
        string unit, decimal batches, decimal quantity, Guid warehouseId, Guid userId, string userName, string? notes)
    {
        // Both batches and quantity must be positive. Batches may be fractional, e.g. 1.5 runs.
        if (batches <= 0)
            throw new DomainException("production.batches", "Indique cuántas tandas se produjeron.");
        if (quantity <= 0)
            throw new DomainException("production.quantity", "La producción debe dar una cantidad mayor que cero.");

        Number = number;
        OccurredUtc = occurredUtc;
        ProductId = productId;
        ProductCode = productCode;
        ProductName = productName;
        Unit = unit;
        Batches = batches;
        Quantity = quantity;
        WarehouseId = warehouseId;
        UserId = userId;
        UserName = userName;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
    }

    public string Number { get; private set; }
    public DateTime OccurredUtc { get; private set; }
    public Guid ProductId { get; private set; }
    public string ProductCode { get; private set; }
    public string ProductName { get; private set; }
    public string Unit { get; private set; }
    public decimal Batches { get; private set; }
    public decimal Quantity { get; private set; }
    /// <summary>
    /// TotalCost and UnitCost stay 0 until the first component line is added.
    /// </summary>
    public decimal TotalCost { get; private set; }
    public decimal UnitCost { get; private set; }
    public Guid WarehouseId { get; private set; }
    public Guid UserId { get; private set; }
    public string UserName { get; private set; }
    public string? Notes { get; private set; }

    public IReadOnlyCollection<ProductionLine> Lines => _lines;

    public void AddLine(Guid componentId, string code, string name, string unit, decimal quantity, decimal unitCost)
    {
        // Component quantity and cost are taken as given; line numbers run from 1 in insertion
        // order.
        _lines.Add(new ProductionLine(Id, _lines.Count + 1, componentId, code, name, unit, quantity, unitCost));

        // El costo unitario del producto resultante se reparte entre lo que
        // produjo; es la base de lo que luego se vende y para el margen.
        TotalCost = _lines.Sum(l => l.Total);
        // TotalCost is recomputed from all lines on each call, so the result does not depend on
        // the order of lines. Example: line totals 12.50 and 7.50 with Quantity 8 give TotalCost
        // 20.00 and UnitCost 2.5000. Line totals round to 2 decimals, the unit cost to 4.
        UnitCost = Quantity == 0 ? 0 : Math.Round(TotalCost / Quantity, 4);
    }
}

public class ProductionLine
{
    private ProductionLine() { Code = Name = Unit = string.Empty; }

    internal ProductionLine(Guid batchId, int lineNo, Guid componentId, string code, string name,
        string unit, decimal quantity, decimal unitCost)
    {
        BatchId = batchId;
        LineNo = lineNo;
        ComponentId = componentId;
        Code = code;
        Name = name;
        Unit = unit;
        Quantity = quantity;
        UnitCost = unitCost;
        // Rounded to 2 decimals before it is summed into the batch's TotalCost.
        Total = Math.Round(quantity * unitCost, 2);
    }

    public Guid BatchId { get; private set; }
    public int LineNo { get; private set; }
    public Guid ComponentId { get; private set; }
    public string Code { get; private set; }
    public string Name { get; private set; }
    public string Unit { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal UnitCost { get; private set; }
    public decimal Total { get; private set; }
}
