using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Comprobante de entrada o salida — igual al de POSS.
///
/// Mueve cantidades sin pasar por la compra ni por la venta: sin proveedor, sin
/// factura, sin comprador. Es para lo que no es ninguna de las dos cosas: el
/// producto que sobra del despacho, el que vuelve de un cliente, el merma.
///
/// No toca el dinero, así que queda fuera del cierre de caja y de la cartera.
/// </summary>
public class InventoryVoucher : Entity, IImmutableDocument
{
    private readonly List<InventoryVoucherLine> _lines = new();

    private InventoryVoucher() { Number = string.Empty; }

    public InventoryVoucher(VoucherDirection direction, string number, DateTime occurredUtc,
        VoucherConcept concept, string? notes, Guid warehouseId, Guid userId)
    {
        // Concept and direction must agree: entry concepts go with an In voucher, exit concepts
        // with an Out voucher.
        if (ConceptIsIn(concept) != (direction == VoucherDirection.In))
            throw new DomainException("voucher.concept", "El concepto no corresponde al tipo de comprobante.");

        // Los de salida y entrada del POSS son cada uno «otros» con el mismo
        // papel: si uno no sirve, se explica en las observaciones. Separarlos
        // sería más precisión aparente, porque no hay dos casos que resolver
        // distinto.
        if (concept == VoucherConcept.OtherIn || concept == VoucherConcept.OtherOut)
        {
            if (string.IsNullOrWhiteSpace(notes))
                throw new DomainException("voucher.notes_required", "Explique el motivo en las observaciones.");
        }

        Direction = direction;
        Number = number;
        OccurredUtc = occurredUtc;
        Concept = concept;
        // Whitespace-only notes are stored as null.
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        WarehouseId = warehouseId;
        UserId = userId;
    }

    public VoucherDirection Direction { get; private set; }
    public string Number { get; private set; }
    public DateTime OccurredUtc { get; private set; }
    public VoucherConcept Concept { get; private set; }
    public string? Notes { get; private set; }
    public Guid WarehouseId { get; private set; }
    public Guid UserId { get; private set; }
    public decimal Total { get; private set; }

    public IReadOnlyCollection<InventoryVoucherLine> Lines => _lines;

    /// <summary>
    /// Relies on enum numbering: entry concepts must stay below 50 and exit concepts at 50 or
    /// above, or the check in the constructor gives the wrong answer.
    /// </summary>
    public static bool ConceptIsIn(VoucherConcept concept) => (int)concept < 50;

    public void AddLine(Product product, decimal quantity, decimal unitCost, string? lotNumber)
    {
        // Quantity is always positive here; whether stock goes in or out comes from Direction.
        if (quantity <= 0)
            throw new DomainException("voucher.quantity", "La cantidad debe ser mayor que cero.");

        // Zero cost is allowed, so a line can move stock with no value.
        if (unitCost < 0)
            throw new DomainException("voucher.cost", "El costo no puede ser negativo.");

        var line = new InventoryVoucherLine(Id, _lines.Count + 1, product.Id, product.Code, product.Name,
            quantity, unitCost, string.IsNullOrWhiteSpace(lotNumber) ? null : lotNumber.Trim().ToUpperInvariant());

        _lines.Add(line);
        // The total is the sum of already-rounded line totals, not a rounding of the raw sum.
        Total += line.Total;
    }
}

public class InventoryVoucherLine
{
    private InventoryVoucherLine() { ProductCode = ProductName = string.Empty; }

    internal InventoryVoucherLine(Guid voucherId, int lineNo, Guid productId, string code, string name,
        decimal quantity, decimal unitCost, string? lotNumber)
    {
        VoucherId = voucherId;
        LineNo = lineNo;
        ProductId = productId;
        ProductCode = code;
        ProductName = name;
        Quantity = quantity;
        UnitCost = unitCost;
        LotNumber = lotNumber;
        // Rounded to 2 decimals with Math.Round's default half-to-even: 5 × 0.025 = 0.125 gives
        // 0.12, not 0.13.
        Total = Math.Round(quantity * unitCost, 2);
    }

    public Guid VoucherId { get; private set; }
    public int LineNo { get; private set; }
    public Guid ProductId { get; private set; }
    public string ProductCode { get; private set; }
    public string ProductName { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal UnitCost { get; private set; }
    public decimal Total { get; private set; }

    /// <summary>Lote al que entra o de donde sale la mercancía. Nulo cuando no
    /// se indica.</summary>
    public string? LotNumber { get; private set; }
}
