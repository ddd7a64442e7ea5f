using System;
using System.Collections.Generic;
using System.Linq;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;

namespace Lanverex.Domain.Inventory;

/// <summary>Un pago dentro de una compra: el medio y el monto. La recepción puede
/// repartir una misma factura entre varios medios — parte en efectivo, parte con
/// tarjeta — y la sesión de caja descuenta cada parte por el suyo.</summary>
public sealed record PurchasePayment(PaymentMethod Method, decimal Amount);

/// <summary>Compra recibida en bodega: crea/actualiza productos (por código o por
/// código de barras) y deja el aprovisionamiento documentado.</summary>
public class PurchaseEntry : Entity
{
    /// <summary>Clave de búsqueda: nombre del proveedor, número de referencia y
    /// nombre de cada producto, normalizados. Lo mantiene la aplicación: el
    /// decorador no puede atravesar la tabla de líneas ni normalizar a mano.</summary>
    public string SearchKey { get; private set; } = string.Empty;

    /// <summary>Con qué se paga la compra. Se conservó Cash por compatibilidad: una
    /// compra no sabía guarecer varios medios, y Cash era el único que alimentaba la
    /// caja. Con esta sola columna, pagar con tarjeta en la recepción no movía nada de
    /// la tarjeta y dejaba caja y libros sin cuadrar. La tarjeta se paga, no se reparte.</summary>
    public PaymentMethod PaidWith { get; private set; } = PaymentMethod.Cash;

    /// <summary>En qué se repartió el pago. Vacío cuando la compra quedó a crédito por
    /// completo o cuando es anterior a esta tabla; en ese caso <see cref="PaidWith"/>
    /// decide, que es el comportamiento de siempre.</summary>
    public IReadOnlyList<PurchasePayment> Payments { get; private set; } = Array.Empty<PurchasePayment>();

    public IReadOnlyList<PurchaseCharge> Charges { get; private set; } = Array.Empty<PurchaseCharge>();
    public IReadOnlyList<PurchaseRetention> Retentions { get; private set; } = Array.Empty<PurchaseRetention>();

    private PurchaseEntry()
    {
        Number = SupplierName = string.Empty;
    }

    public PurchaseEntry(string number, DateTime occurredUtc, string supplierName, string? supplierTaxId,
        string? invoiceReference, string? notes, Guid userId)
    {
        if (string.IsNullOrWhiteSpace(supplierName))
            throw new DomainException("purchase.supplier_required", "Indique el proveedor.");
        Number = number;
        OccurredUtc = occurredUtc;
        SupplierName = supplierName.Trim();
        SupplierTaxId = supplierTaxId?.Trim();
        InvoiceReference = invoiceReference?.Trim();
        Notes = notes?.Trim();
        UserId = userId;
    }

    public string Number { get; private set; }
    public DateTime OccurredUtc { get; private set; }
    public string SupplierName { get; private set; }
    public string? SupplierTaxId { get; private set; }
    public string? InvoiceReference { get; private set; }
    public string? Notes { get; private set; }
    public Guid UserId { get; private set; }

    public decimal Total { get; private set; }
    public IReadOnlyCollection<PurchaseEntryLine> Lines => _lines;
    private readonly List<PurchaseEntryLine> _lines = new();

    public Guid? SupplierId { get; private set; }
    public Guid? PurchaseOrderId { get; private set; }
    public Guid? WarehouseId { get; private set; }
    public Guid? BranchId { get; private set; }
    public bool OnCredit { get; private set; }
    public DateOnly? DueOn { get; private set; }

    /// <summary>Cómo quedó repartido lo pagado. Las compras anteriores guardaban solo
    /// el medio: con una línea entera, por el monto a pagar, para que los reportes
    /// vieran la misma forma en ambos caminos.</summary>
    public IReadOnlyList<PurchasePayment> EffectivePayments => Payments.Count > 0
        ? Payments
        : (!OnCredit && Payable > 0) ? [new PurchasePayment(PaidWith, Payable)] : (IReadOnlyList<PurchasePayment>)Array.Empty<PurchasePayment>();

    /// <summary>Lo que queda a crédito: el neto a pagar menos lo pagado por medios
    /// distintos de un anticipo.</summary>
    public decimal OnAccount => Payable - EffectivePayments.Where(p => p.Method != PaymentMethod.Advance).Sum(p => p.Amount);

    /// <summary>Cuánto de esta compra se pagó con un anticipo ya recibido.</summary>
    public decimal PaidWithAdvances => EffectivePayments.Where(p => p.Method == PaymentMethod.Advance).Sum(p => p.Amount);

    /// <summary>Reparte el pago de la compra entre medios. Lo que quede sin pagar se
    /// deja a crédito con su plazo; lo que quede más, rechaza la operación.</summary>
    public void SetPayments(IReadOnlyList<PurchasePayment> payments, bool restOnCredit, DateOnly dueOn)
    {
        // Checks run against the current Payable, so call this after SetTotals.
        if (payments.Any(p => p.Amount < 0))
            throw new DomainException("purchase.payment_amount", "Ningún pago puede ser negativo.");
        if (payments.Any(p => p.Amount > 0 && p.Method is not (PaymentMethod.Cash or PaymentMethod.Transfer or PaymentMethod.Card or PaymentMethod.Advance)))
            throw new DomainException("purchase.paid_with", "La compra se paga en efectivo, por transferencia, con tarjeta, con anticipo o a crédito.");

        // Zero amounts are dropped, and repeated methods are merged. Example: Cash 30, Cash 20 and
        // Card 50 become Cash 50 and Card 50.
        var grouped = payments.Where(p => p.Amount > 0).GroupBy(p => p.Method)
            .Select(g => new PurchasePayment(g.Key, g.Sum(p => p.Amount))).ToList();

        var paid = grouped.Sum(p => p.Amount);
        if (paid > Payable)
            throw new DomainException("purchase.payments_over",
                $"Los pagos suman {paid:N0} y el neto a pagar es {Payable:N0}: rebaje alguno.");
        var rest = Payable - paid;
        if (rest > 0 && !restOnCredit)
            throw new DomainException("purchase.payments_short",
                $"Faltan {rest:N0} por repartir: súmelos a algún medio o déjelos a crédito.");
        // Any unpaid rest or any advance needs a registered supplier to charge it against, even
        // when restOnCredit is true.
        if ((rest > 0 || grouped.Any(p => p.Method == PaymentMethod.Advance)) && SupplierId is null)
            throw new DomainException("purchase.credit_supplier",
                "Para dejar parte a crédito o pagar con anticipo elija un proveedor registrado.");

        Payments = grouped;
        // The largest non-advance amount names the purchase. OrderByDescending is stable, so on a
        // tie the method grouped first wins. Cash is the fallback when only advances or nothing
        // were paid.
        PaidWith = grouped.Where(p => p.Method != PaymentMethod.Advance).OrderByDescending(p => p.Amount)
            .Select(p => p.Method).DefaultIfEmpty(PaymentMethod.Cash).First();
        // Advances are left out here, matching OnAccount. With Payable 100 and Cash 60 plus
        // Advance 40, OnCredit is false. With Advance 100 alone, OnCredit is true and DueOn is
        // kept.
        OnCredit = Payable - grouped.Where(p => p.Method != PaymentMethod.Advance).Sum(p => p.Amount) > 0;
        DueOn = OnCredit ? dueOn : null;
    }

    /// <summary>Veces que la compra se ha corregido, y cuándo por última vez.</summary>
    public int CorrectionCount { get; private set; }
    public DateTime? LastCorrectedUtc { get; private set; }

    /// <summary>Aplica una versión corregida de la compra. El movimiento contrario ya
    /// se hizo fuera de aquí; el movimiento nuevo lo hará quien guarda. Al reemplazar
    /// líneas hay que BORRARLAS, o el guardado intenta crearlas de nuevo.</summary>
    public void ApplyCorrection(PurchaseEntry corrected, DateTime nowUtc)
    {
        // Number, OccurredUtc, UserId, warehouse, branch and purchase order are not copied and
        // stay as first recorded.
        SupplierId = corrected.SupplierId; SupplierName = corrected.SupplierName; SupplierTaxId = corrected.SupplierTaxId;
        InvoiceReference = corrected.InvoiceReference; ControlNumber = corrected.ControlNumber; Notes = corrected.Notes;
        OnCredit = corrected.OnCredit; DueOn = corrected.DueOn; PaidWith = corrected.PaidWith; Payments = corrected.Payments;
        Subtotal = corrected.Subtotal; DiscountTotal = corrected.DiscountTotal; ChargesTotal = corrected.ChargesTotal;
        TaxTotal = corrected.TaxTotal; RetentionTotal = corrected.RetentionTotal; AdditionalTaxTotal = corrected.AdditionalTaxTotal;
        Total = corrected.Total; Payable = corrected.Payable;
        InvoiceDate = corrected.InvoiceDate; VatAsCost = corrected.VatAsCost; PosTicket = corrected.PosTicket;
        Charges = corrected.Charges; Retentions = corrected.Retentions;
        // Lines are matched by position in LineNo order, not by product. Each existing line takes
        // the data of the corrected line at the same index and keeps its own LineNo.
        var configured = corrected.Lines.OrderBy(l => l.LineNo).ToList();
        for (var i = 0; i < configured.Count; i++)
            if (i < _lines.Count) _lines.OrderBy(l => l.LineNo).ElementAt(i).CopyFrom(configured[i]);
            else
            {
                // New lines continue the numbering from the current count, so they follow the
                // reused ones.
                var line = new PurchaseEntryLine(Id, _lines.Count + 1, configured[i].ProductId, configured[i].ProductCode,
                                                 configured[i].ProductName, configured[i].Quantity, configured[i].UnitCost);
                line.CopyFrom(configured[i]);
                _lines.Add(line);
            }
        foreach (var sobrante in _lines.OrderBy(l => l.LineNo).Skip(configured.Count).ToList()) _lines.Remove(sobrante);
        CorrectionCount++;
        LastCorrectedUtc = nowUtc;
    }

    public void Link(Guid? supplierId, Guid? purchaseOrderId, Guid warehouseId, Guid branchId)
    {
        SupplierId = supplierId; PurchaseOrderId = purchaseOrderId;
        WarehouseId = warehouseId; BranchId = branchId;
    }

    public void AddLine(Product product, decimal quantity, decimal unitCost,
        string? lotNumber = null, DateOnly? expiresOn = null, string? serials = null,
        string? presentation = null, decimal factor = 1m)
    {
        // Factor must be positive because the presentation figures divide quantity by it.
        if (quantity <= 0) throw new DomainException("purchase.quantity_positive", "La cantidad debe ser mayor que cero.");
        if (unitCost < 0) throw new DomainException("purchase.cost_negative", "El costo no puede ser negativo.");
        if (factor <= 0) throw new DomainException("purchase.factor", "La presentación debe traer al menos una unidad.");

        // LineNo is one-based and follows insertion order. Lot numbers are trimmed and upper-cased
        // so the same lot matches regardless of case. Blank optional text is stored as null.
        var line = new PurchaseEntryLine(Id, _lines.Count + 1, product.Id, product.Code, product.Name, quantity, unitCost)
        {
            LotNumber = string.IsNullOrWhiteSpace(lotNumber) ? null : lotNumber.Trim().ToUpperInvariant(),
            ExpiresOn = expiresOn,
            Serials = string.IsNullOrWhiteSpace(serials) ? null : serials,
            PresentationName = string.IsNullOrWhiteSpace(presentation) ? null : presentation,
            Factor = factor,
        };
        _lines.Add(line);
        // This is the raw quantity × cost sum. Subtotal and Payable mirror it only until SetTotals
        // recalculates them from the settled lines.
        Total += line.Total;
        Subtotal = Payable = Total;
    }

    // Impuestos de la factura, calculados por PurchaseMath a partir de lo capturado:
    public decimal Subtotal { get; private set; }
    public decimal DiscountTotal { get; private set; }
    public decimal ChargesTotal { get; private set; }
    public decimal TaxTotal { get; private set; }
    public decimal RetentionTotal { get; private set; }
    public decimal Payable { get; private set; }
    public DateOnly? InvoiceDate { get; private set; }
    public bool VatAsCost { get; private set; }
    public bool PosTicket { get; private set; }
    public void SetPosTicket(bool posTicket) => PosTicket = posTicket;
    public string? ControlNumber { get; private set; }
    /// <summary>
    /// Blank becomes null, and other values are trimmed and upper-cased.
    /// </summary>
    public void SetControlNumber(string? controlNumber)
        => ControlNumber = string.IsNullOrWhiteSpace(controlNumber) ? null : controlNumber.Trim().ToUpperInvariant();

    public void SettleLine(int lineNo, decimal discountPercent, decimal discountAmount,
        decimal taxableBase, decimal taxPercent, decimal taxAmount, decimal netUnitCost)
        => (_lines.FirstOrDefault(l => l.LineNo == lineNo) ?? throw new DomainException("purchase.line", "La línea no existe."))
            .Settle(discountPercent, discountAmount, taxableBase, taxPercent, taxAmount, netUnitCost);

    public void SettleAdditionalTaxes(int lineNo, decimal liquorTax, decimal sugaryDrinkTax,
        decimal ultraProcessedPercent, decimal ultraProcessedTax)
        => (_lines.FirstOrDefault(l => l.LineNo == lineNo) ?? throw new DomainException("purchase.line", "La línea no existe."))
            .SettleAdditionalTaxes(liquorTax, sugaryDrinkTax, ultraProcessedPercent, ultraProcessedTax);

    public decimal AdditionalTaxTotal { get; private set; }

    public void SetTotals(decimal discountTotal, decimal chargesTotal, decimal taxTotal,
        IReadOnlyList<PurchaseCharge> charges, IReadOnlyList<PurchaseRetention> retentions,
        bool vatAsCost, DateOnly? invoiceDate)
    {
        // Line totals hold the taxable base once Settle has run, so call SettleLine and
        // SettleAdditionalTaxes on every line first.
        Subtotal = _lines.Sum(l => l.Total);
        DiscountTotal = discountTotal; ChargesTotal = chargesTotal; TaxTotal = taxTotal;
        Charges = charges; Retentions = retentions;
        RetentionTotal = retentions.Sum(r => r.Amount);
        AdditionalTaxTotal = _lines.Sum(l => l.AdditionalTaxes);
        // DiscountTotal is stored but not subtracted here. Example: subtotal 1000, charges 50, tax
        // 190 and extra taxes 20 give a total of 1260. Retentions of 35 then leave 1225 payable.
        Total = Subtotal + chargesTotal + taxTotal + AdditionalTaxTotal;
        Payable = Total - RetentionTotal;
        // Retentions may equal the total, leaving zero to pay, but may not exceed it.
        if (Payable < 0) throw new DomainException("purchase.payable", "Las retenciones no pueden superar el total de la compra.");
        VatAsCost = vatAsCost;
        InvoiceDate = invoiceDate;
    }
}

/// <summary>
/// One invoice line. Product code and name are copied when the line is created, so the line keeps
/// them as they were then.
/// </summary>
public class PurchaseEntryLine
{
    /// <summary>Cuántas unidades vienen por cada presentación. Cuando la línea trae un
    /// valor distinto de uno, <see cref="Quantity"/> y <see cref="UnitCost"/> ya están
    /// reducidos al detalle mínimo y estas dos cifras guardan la factura tal como la
    /// dijo el proveedor: por cajas, cada una con su precio. El movimiento de inventario
    /// y el libro de compras trabajan con las reducidas; aquí queda lo que se pagó.
    /// </summary>
    public decimal Factor { get; internal set; } = 1;

    private PurchaseEntryLine()
    {
        ProductCode = ProductName = string.Empty;
    }
    internal PurchaseEntryLine(Guid entryId, int lineNo, Guid productId, string code, string name,
        decimal quantity, decimal unitCost)
    {
        PurchaseEntryId = entryId;
        LineNo = lineNo;
        ProductId = productId;
        ProductCode = code;
        ProductName = name;
        Quantity = quantity;
        UnitCost = unitCost;
        // Rounded to four decimals, for example 3 × 1.23456 = 3.7037. Settle later replaces it
        // with the taxable base.
        Total = Math.Round(quantity * unitCost, 4);
    }

    public Guid PurchaseEntryId { get; private set; }
    public int LineNo { get; private set; }
    public Guid ProductId { get; private set; }
    public string ProductCode { get; private set; }
    public string ProductName { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal UnitCost { get; private set; }
    public decimal Total { get; private set; }
    public string? LotNumber { get; internal set; }
    public DateOnly? ExpiresOn { get; internal set; }
    public string? Serials { get; internal set; }
    public string? PresentationName { get; internal set; }

    /// <summary>Cantidad y costo como los facturó el proveedor: por la unidad que vino.
    /// Si la línea entró por cajas, <see cref="PresentationQuantity"/> dice cuántas
    /// cajas y esto cuánto costó cada una; <see cref="Quantity"/> y
    /// <see cref="UnitCost"/> siguen en las unidades que entran al inventario.</summary>
    public decimal PresentationQuantity => Factor == 1 ? Quantity : Math.Round(Quantity / Factor, 4);
    /// <summary>
    /// Example: Quantity 24 and UnitCost 1.50 with Factor 12 read as 2 boxes at 18.00.
    /// </summary>
    public decimal PresentationUnitCost => Factor == 1 ? UnitCost : Math.Round(UnitCost * Factor, 4);

    // Impuestos y costo neto de la línea — los calcula PurchaseMath desde la captura:
    public decimal DiscountPercent { get; private set; }
    public decimal DiscountAmount { get; private set; }
    public decimal TaxPercent { get; private set; }
    public decimal TaxAmount { get; private set; }
    /// <summary>Costo real unitario: con descuento, gravamen e impuestos prorrateados.</summary>
    public decimal NetUnitCost { get; private set; }

    /// <summary>
    /// PurchaseEntryId and LineNo are not copied, so the target keeps its entry and position.
    /// </summary>
    internal void CopyFrom(PurchaseEntryLine other)
    {
        ProductId = other.ProductId; ProductCode = other.ProductCode; ProductName = other.ProductName;
        Quantity = other.Quantity; UnitCost = other.UnitCost; Total = other.Total;
        LotNumber = other.LotNumber; ExpiresOn = other.ExpiresOn; Serials = other.Serials;
        PresentationName = other.PresentationName; Factor = other.Factor;
        DiscountPercent = other.DiscountPercent; DiscountAmount = other.DiscountAmount;
        TaxPercent = other.TaxPercent; TaxAmount = other.TaxAmount; NetUnitCost = other.NetUnitCost;
        LiquorTax = other.LiquorTax; SugaryDrinkTax = other.SugaryDrinkTax;
        UltraProcessedTaxPercent = other.UltraProcessedTaxPercent; UltraProcessedTax = other.UltraProcessedTax;
    }

    internal void Settle(decimal discountPercent, decimal discountAmount, decimal taxableBase,
        decimal taxPercent, decimal taxAmount, decimal netUnitCost)
    {
        // The discount may be 0 to 100 inclusive. Base, tax percent and net cost may not be
        // negative.
        if (discountPercent < 0 || discountPercent > 100) throw new DomainException("purchase.discount", "El descuento debe estar entre 0 y 100 %.");
        if (taxPercent < 0 || taxableBase < 0 || netUnitCost < 0)
            throw new DomainException("purchase.settle", "Los valores de la línea no pueden ser negativos.");
        // From here on, Total means the taxable base rather than quantity × cost.
        DiscountPercent = discountPercent; DiscountAmount = discountAmount; Total = taxableBase;
        TaxPercent = taxPercent; TaxAmount = taxAmount; NetUnitCost = netUnitCost;
    }

    // Impuestos adicionales del producto (licor, bebida azucarada, ultraprocesado):
    public decimal LiquorTax { get; private set; }
    public decimal SugaryDrinkTax { get; private set; }
    public decimal UltraProcessedTaxPercent { get; private set; }
    public decimal UltraProcessedTax { get; private set; }
    public decimal AdditionalTaxes => LiquorTax + SugaryDrinkTax + UltraProcessedTax;
    internal void SettleAdditionalTaxes(decimal liquorTax, decimal sugaryDrinkTax,
        decimal ultraProcessedPercent, decimal ultraProcessedTax)
    {
        // The ultra-processed percent must be at least 0 and strictly below 100. The other amounts
        // only need to be non-negative.
        if (liquorTax < 0 || sugaryDrinkTax < 0 || ultraProcessedTax < 0 || ultraProcessedPercent < 0 || ultraProcessedPercent >= 100)
            throw new DomainException("purchase.extra_tax", "Los impuestos adicionales de la línea no pueden ser negativos.");
        LiquorTax = liquorTax; SugaryDrinkTax = sugaryDrinkTax;
        UltraProcessedTaxPercent = ultraProcessedPercent; UltraProcessedTax = ultraProcessedTax;
    }
}
