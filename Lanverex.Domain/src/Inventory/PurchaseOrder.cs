using Lanverex.Domain.Catalog;

namespace Lanverex.Domain.Inventory;

/// <summary>Orden de compra al proveedor: el pedido se recibe por etapas hasta quedar completo.</summary>
public class PurchaseOrder : Common.Entity
{
    private readonly List<PurchaseOrderLine> _lines = [];

    /// <summary>
    /// Private parameterless constructor; Number starts empty so the non-nullable string is never
    /// null.
    /// </summary>
    private PurchaseOrder()
    {
        Number = string.Empty;
    }

    public PurchaseOrder(string number, Guid supplierId, Guid warehouseId, DateTime createdUtc,
        DateOnly? expectedOn, string? notes, Guid userId)
    {
        Number = number;
        SupplierId = supplierId;
        WarehouseId = warehouseId;
        CreatedUtc = createdUtc;
        ExpectedOn = expectedOn;
        // Blank or whitespace-only notes are stored as null, anything else trimmed; Reconfigure
        // applies the same rule.
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        UserId = userId;
        Status = PurchaseOrderStatus.Draft;
    }

    public string Number { get; private set; }
    public Guid SupplierId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public DateTime CreatedUtc { get; private set; }
    public DateOnly? ExpectedOn { get; private set; }
    public string? Notes { get; private set; }
    public Guid UserId { get; private set; }
    public PurchaseOrderStatus Status { get; private set; }

    /// <summary>Total pactado: suma de cantidad × costo de cada línea.</summary>
    public decimal Total { get; private set; }

    public IReadOnlyCollection<PurchaseOrderLine> Lines => _lines;

    /// <summary>Una orden sigue abierta hasta que se recibe completa o se cierra/anula.</summary>
    public bool IsOpen => Status is PurchaseOrderStatus.Draft
        or PurchaseOrderStatus.Sent
        or PurchaseOrderStatus.PartiallyReceived;

    public void Reconfigure(Guid supplierId, Guid warehouseId, DateOnly? expectedOn, string? notes)
    {
        if (Status != PurchaseOrderStatus.Draft)
            throw new Common.DomainException("po.not_draft", "Solo se modifica una orden en borrador.");
        SupplierId = supplierId;
        WarehouseId = warehouseId;
        ExpectedOn = expectedOn;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
    }

    public void SetLines(IEnumerable<(Product Product, decimal Quantity, decimal UnitCost)> lines)
        => SetLines(lines.Select(l => (l.Product, l.Quantity, l.UnitCost, (ProductPresentation?)null)));

    public void SetLines(IEnumerable<(Product Product, decimal Quantity, decimal UnitCost, ProductPresentation? Presentation)> lines)
    {
        if (Status != PurchaseOrderStatus.Draft)
            throw new Common.DomainException("po.not_draft", "Solo se modifica una orden en borrador.");
        // Lines are replaced as a whole, not merged, so line numbers restart at 1 on every call.
        _lines.Clear();
        foreach (var (product, quantity, unitCost, presentation) in lines)
        {
            if (quantity <= 0) throw new Common.DomainException("po.quantity", "Las cantidades deben ser mayores que cero.");
            if (unitCost < 0) throw new Common.DomainException("po.cost", "El costo no puede ser negativo.");
            // Without a presentation the factor is 1, the base unit.
            var factor = presentation?.Factor ?? 1m;
            // Quantity and cost are turned into base units. For example, 2 boxes of factor 12 at
            // 30.00 become 24 units at 2.5000. Cost is rounded to 4 decimals away from zero, so 10
            // / 3 gives 3.3333. Factor 1 skips the division, so the cost is kept exactly.
            _lines.Add(new PurchaseOrderLine(Id, _lines.Count + 1, product.Id, product.Code, product.Name,
                quantity * factor, factor == 1m ? unitCost : Math.Round(unitCost / factor, 4, MidpointRounding.AwayFromZero))
            { PresentationId = presentation?.Id, PresentationName = presentation?.Name, Factor = factor });
        }
        // At least one line is required; the check runs after the loop, so each line has already
        // been validated.
        if (_lines.Count == 0) throw new Common.DomainException("po.empty", "Agregue al menos un producto.");
        // Each line total is rounded to 2 decimals before summing, using the default to-even
        // midpoint rule, unlike the cost rounding above. For example, 3 × 3.3333 = 9.9999 gives
        // 10.00.
        Total = _lines.Sum(l => Math.Round(l.Quantity * l.UnitCost, 2));
    }

    public void MarkSent()
    {
        if (Status != PurchaseOrderStatus.Draft) throw new Common.DomainException("po.not_draft", "La orden ya fue enviada.");
        Status = PurchaseOrderStatus.Sent;
    }

    /// <summary>Corrige una orden ya enviada al proveedor. Solo mientras no se haya
    /// recibido nada: si ya entró mercadería, la orden no vuelve a borrador.</summary>
    public void ReturnToDraft()
    {
        if (Status != PurchaseOrderStatus.Sent)
            throw new Common.DomainException("po.not_sent", "Solo vuelve a borrador una orden enviada.");
        // Any receipt at all, even a partial one, keeps the order out of draft.
        if (_lines.Any(l => l.Received > 0))
            throw new Common.DomainException("po.partially_received", "La orden ya tiene recepciones: no vuelve a borrador.");
        Status = PurchaseOrderStatus.Draft;
    }

    public void Cancel()
    {
        if (!IsOpen) throw new Common.DomainException("po.closed", "La orden ya está cerrada.");
        // Once goods have arrived, the order can't be cancelled; Close is the path that keeps what
        // was received.
        if (_lines.Any(l => l.Received > 0))
            throw new Common.DomainException("po.partially_received", "La orden ya tiene recepciones; ciérrela en lugar de anularla.");
        Status = PurchaseOrderStatus.Cancelled;
    }

    /// <summary>Registra la llegada de mercadería. La orden queda recibida cuando
    /// no queda nada pendiente; si no, parcialmente recibida.</summary>
    public void Receive(Guid productId, decimal quantity)
    {
        if (!IsOpen) throw new Common.DomainException("po.closed", "La orden ya está cerrada.");
        // A line for this product that is still pending comes first, so a product ordered on two
        // lines fills them in order. When none is pending, extra quantity goes to the first line
        // for the product, and its Pending turns negative.
        var line = _lines.FirstOrDefault(l => l.ProductId == productId && l.Pending > 0)
                   ?? _lines.FirstOrDefault(l => l.ProductId == productId)
                   ?? throw new Common.DomainException("po.product_not_in_order",
                       "El producto no está en la orden de compra.");
        line.AddReceived(quantity);
        // Status is recomputed from every line after each receipt. Over-received lines count as
        // complete because the test is <= 0.
        Status = _lines.All(l => l.Pending <= 0) ? PurchaseOrderStatus.Received : PurchaseOrderStatus.PartiallyReceived;
    }

    /// <summary>Cierra la orden reconociendo lo recibido; el resto queda anulado.
    /// Es una consolidación, no una devolución: no hay mercadería que salga.</summary>
    public void Close()
    {
        if (!IsOpen) throw new Common.DomainException("po.closed", "La orden ya está cerrada.");
        // Close uses the same Received status as a full receipt. Lines keep their Pending, so a
        // closed order can still show quantities that never arrived.
        Status = PurchaseOrderStatus.Received;
    }
}

public class PurchaseOrderLine
{
    private PurchaseOrderLine()
    {
        ProductCode = ProductName = string.Empty;
    }

    internal PurchaseOrderLine(Guid orderId, int lineNo, Guid productId, string code, string name,
        decimal quantity, decimal unitCost)
    {
        PurchaseOrderId = orderId;
        LineNo = lineNo;
        ProductId = productId;
        ProductCode = code;
        ProductName = name;
        Quantity = quantity;
        UnitCost = unitCost;
    }

    public Guid PurchaseOrderId { get; private set; }
    public int LineNo { get; private set; }
    public Guid ProductId { get; private set; }
    public string ProductCode { get; private set; }
    public string ProductName { get; private set; }

    /// <summary>Cantidad en la unidad base (cantidad × factor de la presentación).</summary>
    public decimal Quantity { get; private set; }
    public decimal UnitCost { get; private set; }

    /// <summary>Presentación de compra elegida (null = unidad base). Quantity y UnitCost van en la
    /// unidad base; la presentación y su factor quedan para mostrar cómo se pidió.</summary>
    public Guid? PresentationId { get; internal set; }
    public string? PresentationName { get; internal set; }
    /// <summary>
    /// Defaults to 1, so lines built without a presentation read as base units.
    /// </summary>
    public decimal Factor { get; internal set; } = 1m;

    /// <summary>Cantidad ya ingresada al stock.</summary>
    public decimal Received { get; private set; }
    /// <summary>
    /// Negative when more than the ordered quantity was received.
    /// </summary>
    public decimal Pending => Quantity - Received;

    /// <summary>
    /// Internal, so quantities change only through PurchaseOrder.Receive.
    /// </summary>
    internal void AddReceived(decimal quantity)
    {
        Received += quantity;
    }
}
