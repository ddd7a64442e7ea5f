using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;

namespace Lanverex.Domain.Sales;

/// <summary>
/// Documento de venta. Una vez <see cref="Seal"/>ado no admite cambios: si hay
/// un error se emite una devolución, nunca se edita. Un mismo
/// documento representa una venta y también una devolución asociada a ella.
/// </summary>
public class Sale : Entity, IImmutableDocument
{
    private bool _sealed;

    private readonly List<SaleLine> _lines = [];
    private readonly List<SalePayment> _payments = [];

    /// <summary>
    /// Tasa de la moneda de precio usada al emitir la venta: las líneas guardan
    /// los precios tal como se ingresaron, y el documento queda ligado a su
    /// tasa; la conversión a base se hace en los reportes.
    /// </summary>
    public decimal PriceRate { get; private set; } = 1;

    private Sale()
    {
        // The non-nullable strings are set to empty so an instance built this way never holds null
        // in them.
        Number = CustomerDocument = CustomerName = UserName = string.Empty;
    }

    public Sale(
        SaleKind kind,
        string number,
        DateTime issuedUtc,
        Guid registerId,
        Guid cashSessionId,
        Guid userId,
        string userName,
        Guid customerId,
        string customerName,
        string customerDocument,
        Guid? originalSaleId = null,
        string? reason = null)
    {
        if (kind == SaleKind.Return)
        {
            // A return needs both the original sale and a non-blank reason. For a plain sale
            // neither is checked.
            if (originalSaleId is null)
                throw new DomainException("return.original_required",
                    "La devolución debe ligarse a la venta original.");
            if (string.IsNullOrWhiteSpace(reason))
                throw new DomainException("return.reason_required", "Indique el motivo de la devolución.");
        }

        Kind = kind;
        Number = number;
        IssuedUtc = issuedUtc;
        RegisterId = registerId;
        CashSessionId = cashSessionId;
        UserId = userId;
        UserName = userName;
        CustomerId = customerId;
        CustomerName = customerName;
        CustomerDocument = customerDocument;
        OriginalSaleId = originalSaleId;
        // The reason is stored trimmed. A sale with no reason keeps null.
        Reason = reason?.Trim();
        // Every new document starts as Internal. Only MarkElectronic changes that.
        FiscalStatus = FiscalStatus.Internal;
    }

    public SaleKind Kind { get; private set; }
    public string Number { get; private set; }

    /// <summary>
    /// This method and MarkElectronic do not call EnsureOpen, so they still work on a sealed
    /// document.
    /// </summary>
    public void ChangeElectronicNumber(string number)
    {
        if (string.IsNullOrWhiteSpace(number))
            throw new DomainException("sale.number", "El número no puede quedar vacío.");
        Number = number.Trim();
    }
    public DateTime IssuedUtc { get; private set; }
    public Guid RegisterId { get; private set; }
    public Guid CashSessionId { get; private set; }
    /// <summary>Sede donde se hizo la venta.</summary>
    public Guid BranchId { get; private set; }
    /// <summary>Bodega de despacho al momento de la venta.</summary>
    public Guid? WarehouseId { get; private set; }

    /// <summary>Sede y bodega con que se vende.</summary>
    public void SetSite(Guid branchId, Guid? warehouseId)
    {
        EnsureOpen();
        // Seal refuses a document whose branch is empty, so this must be called before sealing.
        if (branchId == Guid.Empty)
            throw new DomainException("sale.branch_required", "La venta necesita la sede donde se hizo.");
        BranchId = branchId;
        WarehouseId = warehouseId;
    }
    public Guid UserId { get; private set; }
    public string UserName { get; private set; }
    public Guid CustomerId { get; private set; }
    public string CustomerName { get; private set; }
    public string CustomerDocument { get; private set; }
    /// <summary>Venta original, solo en las devoluciones.</summary>
    public Guid? OriginalSaleId { get; private set; }
    /// <summary>Motivo de la devolución; vacío en las ventas.</summary>
    public string? Reason { get; private set; }

    public FiscalStatus FiscalStatus { get; private set; }
    public void MarkElectronic() => FiscalStatus = FiscalStatus.Electronic;

    /// <summary>Campos que cambian al convertir el documento interno en factura al cliente.</summary>
    public static readonly IReadOnlySet<string> InvoiceBuyerFields =
        new HashSet<string> { nameof(CustomerId), nameof(CustomerName), nameof(CustomerDocument) };

    /// <summary>
    /// Lo sustancial no cambia: mismas líneas, mismos totales, mismos pagos,
    /// misma caja y el mismo número de comprobante. Solo entra o cambia el
    /// comprador identificable del que lleva la factura electrónica.
    /// </summary>
    public void InvoiceTo(Guid customerId, string customerName, string customerDocument)
    {
        // This also works after sealing. It is accepted only while the document is a sale still
        // marked Internal, so it has to run before MarkElectronic.
        if (Kind != SaleKind.Sale || FiscalStatus != FiscalStatus.Internal)
            throw new DomainException("sale.invoice_buyer",
                "Solo un documento POS que se convierte en factura cambia de cliente.");
        CustomerId = customerId;
        CustomerName = customerName;
        CustomerDocument = customerDocument;
    }

    public decimal Gross { get; private set; }
    public decimal DiscountTotal { get; private set; }
    public decimal BaseTotal { get; private set; }
    public decimal TaxTotal { get; private set; }
    public decimal LiquorTaxTotal { get; private set; }
    public decimal Total { get; private set; }

    /// <summary>Identidad de quien autorizó la venta; null si no hubo autorización.</summary>
    public Guid? AuthorizedById { get; private set; }

    public IReadOnlyCollection<SaleLine> Lines => _lines;
    public IReadOnlyCollection<SalePayment> Payments => _payments;

    /// <summary>Signo con que este documento afecta contadores y reportes.</summary>
    public int Sign => Kind == SaleKind.Sale ? 1 : -1;

    /// <param name="factor">
    /// Equivalencia de la presentación usada: se descuenta <c>cantidad × factor</c>
    /// unidades base. Sin factor queda en la propia unidad base.
    /// </param>
    /// <param name="serials">Series así como se ingresaron, separadas por coma.</param>
    /// <param name="unitCost">Costo al vender en la moneda de la línea (costo base × factor).</param>
    public SaleLine AddLine(
        Product product,
        TaxRate tax,
        decimal quantity,
        decimal unitPrice,
        CalcLineResult calc,
        int? originalLineNo = null,
        string? presentation = null,
        decimal factor = 1,
        string? serials = null,
        decimal? unitCost = null,
        string? note = null,
        bool isCourtesy = false,
        decimal? taxPercent = null)
    {
        EnsureOpen();
        var line = new SaleLine(
            Id,
            _lines.Count + 1,
            product.Id,
            product.Code,
            product.Name,
            product.CategoryId,
            presentation ?? product.Unit,
            quantity,
            unitPrice,
            calc,
            tax.Code,
            tax.Kind,
            taxPercent ?? tax.Percent,
            unitCost ?? product.Cost * factor,
            originalLineNo)
        {
            Factor = factor,
            Serials = string.IsNullOrWhiteSpace(serials) ? null : serials,
            Note = string.IsNullOrWhiteSpace(note) ? null : note,
            IsCourtesy = isCourtesy
        };
        _lines.Add(line);
        return line;
    }

    public void SetLinePromotion(int lineNo, string? promotion)
    {
        EnsureOpen();
        // First throws InvalidOperationException when no line has that number.
        var line = _lines.First(l => l.LineNo == lineNo);
        line.Promotion = string.IsNullOrWhiteSpace(promotion) ? null : promotion;
    }

    /// <summary>Cupón aplicado, código y monto.</summary>
    public string? CouponCode { get; private set; }
    public decimal CouponDiscount { get; private set; }

    public void SetCoupon(string? code, decimal amount)
    {
        EnsureOpen();
        // Neither value is checked, and Seal does not apply the coupon: document totals come only
        // from the lines.
        CouponCode = code;
        CouponDiscount = amount;
    }

    public void SetLineCost(int lineNo, decimal unitCost)
    {
        EnsureOpen();
        // First throws InvalidOperationException when no line has that number.
        _lines.First(l => l.LineNo == lineNo).UnitCost = unitCost;
    }

    /// <summary>
    /// Registra un cobro que no es efectivo ni tarjeta: transferencias, pagos
    /// móviles, dólares, bonos, pase o un método personalizado. <paramref name="amount"/>
    /// ya es el valor que cancela en el total del documento, convertido a la
    /// moneda base con su tasa.
    /// </summary>
    public void AddOtherPayment(PaymentMethod method, decimal amount, string? methodName, string? reference, Guid? linkedId = null, ForeignTender? foreign = null)
    {
        EnsureOpen();
        // Cash and card are sent to their own methods so that the tender and last-four checks
        // cannot be bypassed.
        if (method is PaymentMethod.Cash or PaymentMethod.Card)
            throw new InvalidOperationException("Use AddCashPayment o AddCardPayment.");
        if (amount <= 0) throw new DomainException("payment.amount_positive", "El valor del pago debe ser mayor que cero.");

        // Other methods never produce change: tendered equals the amount and change is 0.
        _payments.Add(new SalePayment(Id, _payments.Count + 1, method, amount, amount, 0,
            null, null, null)
        {
            MethodName = methodName,
            Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim(),
            LinkedId = linkedId
        }.WithForeign(foreign));
    }

    /// <summary>Propina de atención en mesa: no es venta, va al cobro aparte.</summary>
    public decimal Tip { get; private set; }
    public Guid? WaiterId { get; private set; }
    public string? WaiterName { get; private set; }
    public Guid? DiningOrderId { get; private set; }

    /// <summary>Quién atendió y la propina aparte; al total no le toca nada.</summary>
    public void SetService(decimal tip, Guid? waiterId, string? waiterName, Guid? diningOrderId)
    {
        EnsureOpen();
        if (tip < 0) throw new DomainException("sale.tip_negative", "La propina no puede ser negativa.");
        // The tip is rounded to two decimals away from zero: 10.005 becomes 10.01. Seal adds it to
        // the amount payments must cover.
        Tip = decimal.Round(tip, 2, MidpointRounding.AwayFromZero);
        WaiterId = waiterId;
        WaiterName = waiterName;
        DiningOrderId = diningOrderId;
    }

    /// <summary>Vendedor que atendió, para comisión o seguimiento; no afecta los totales.</summary>
    public Guid? SellerId { get; private set; }
    public string? SellerName { get; private set; }

    public void SetSeller(Guid? sellerId, string? sellerName)
    {
        EnsureOpen();
        SellerId = sellerId;
        // The name is dropped when there is no seller id, so a name never appears without an id.
        SellerName = sellerId is null ? null : sellerName;
    }

    /// <summary>Documento de origen de la venta.</summary>
    public string? SourceDocument { get; private set; }
    public void SetSource(string? sourceDocument)
    {
        EnsureOpen();
        SourceDocument = sourceDocument;
    }

    /// <summary>Identificador del documento sin conexión del que proviene la venta.</summary>
    public Guid? OfflineSourceId { get; private set; }
    public void SetOfflineSource(Guid offlineId)
    {
        EnsureOpen();
        OfflineSourceId = offlineId;
    }

    /// <summary>
    /// Vendida después del cierre de la caja. Queda marcada para auditar qué
    /// operó la caja cerrada.
    /// </summary>
    public bool AfterClose { get; private set; }

    public void MarkAfterClose()
    {
        EnsureOpen();
        AfterClose = true;
    }

    /// <summary>
    /// <paramref name="tendered"/> es lo que entrega el cliente después de haber
    /// sido convertido a la moneda de precio con <paramref name="foreign"/>.
    /// </summary>
    public void AddCashPayment(decimal amount, decimal tendered, ForeignTender? foreign = null, string methodName = "Efectivo")
    {
        EnsureOpen();
        if (amount <= 0) throw new DomainException("payment.amount_positive", "El valor del pago debe ser mayor que cero.");
        // A short tender is rejected only for sales. Returns pay money out, so tendered is not
        // compared.
        if (Kind == SaleKind.Sale && tendered < amount)
            throw new DomainException("payment.tendered_short", "El efectivo recibido es menor que el valor a pagar.");

        // A return never records change. Received equals the amount, so change is 0 and tendered
        // is ignored. In a sale, change is tendered minus amount: 100 tendered for 80 gives 20.
        var received = Kind == SaleKind.Sale ? tendered : amount;
        _payments.Add(new SalePayment(Id, _payments.Count + 1, PaymentMethod.Cash, amount, received, received - amount,
            null, null, null) { MethodName = methodName }.WithForeign(foreign));
    }

    public void AddCardPayment(decimal amount, string? brand, string? last4, string? approvalCode, string? terminalTransactionId = null, ForeignTender? foreign = null)
    {
        EnsureOpen();
        if (amount <= 0) throw new DomainException("payment.amount_positive", "El valor del pago debe ser mayor que cero.");
        // A null or empty last4 is accepted. Any other value must be exactly four ASCII digits.
        if (!string.IsNullOrEmpty(last4) && (last4.Length != 4 || !last4.All(char.IsAsciiDigit)))
            throw new DomainException("payment.last4_invalid", "Solo se registran los últimos 4 dígitos de la tarjeta.");

        _payments.Add(new SalePayment(Id, _payments.Count + 1, PaymentMethod.Card, amount, amount, 0,
            brand?.Trim(), last4,
            string.IsNullOrWhiteSpace(approvalCode) ? null : approvalCode.Trim())
        { MethodName = "Tarjeta", Reference = terminalTransactionId }.WithForeign(foreign));
    }

    /// <summary>
    /// Moneda de referencia de los precios (la que muestra el aviso, por
    /// ejemplo el dólar), su tasa recolectada al momento de la venta y la
    /// conversión a moneda local ya hecha, para mostrar y pagar ambos valores.
    /// No cambia contadores ni reportes, que se siguen hablando en la moneda
    /// de precio.
    /// </summary>
    public string? ReferenceCurrency { get; private set; }
    public Guid? PriceRateTypeId { get; private set; }
    public decimal? OfficialRate { get; private set; }
    public decimal ReferenceTotal { get; private set; }

    public void SetCurrencies(string? referenceCurrency, Guid? priceRateTypeId, decimal priceRate, decimal? officialRate)
    {
        EnsureOpen();
        if (priceRate <= 0) throw new DomainException("rate.value", "La tasa debe ser mayor que cero.");
        // A null official rate is allowed. The pattern only matches a present value that is zero
        // or less.
        if (officialRate is <= 0) throw new DomainException("rate.value", "La tasa oficial debe ser mayor que cero.");

        // The reference currency code is stored trimmed and upper-cased, or as null when blank.
        ReferenceCurrency = string.IsNullOrWhiteSpace(referenceCurrency) ? null : referenceCurrency.Trim().ToUpperInvariant();
        PriceRateTypeId = priceRateTypeId;
        PriceRate = priceRate;
        OfficialRate = officialRate;
    }

    /// <summary>IGTF de la venta y su base; cero cuando no corresponde.</summary>
    public decimal IgtfAmount { get; private set; }
    public decimal IgtfBase { get; private set; }

    public void SetIgtf(decimal baseAmount, decimal amount)
    {
        EnsureOpen();
        // The IGTF amount is added to what payments must cover in Seal.
        if (baseAmount < 0 || amount < 0) throw new DomainException("sale.igtf_negative", "El IGTF no puede ser negativo.");
        IgtfBase = baseAmount;
        IgtfAmount = amount;
    }

    /// <summary>
    /// Totaliza el documento y lo sella. Los pagos deben cubrir el total antes de
    /// emitir: el pago en efectivo puede exceder el total para que se registre el
    /// cambio que entrega.
    /// </summary>
    /// <param name="authorizedById">
    /// Identidad de la persona que autorizó la venta; null si no hubo autorización.
    /// </param>
    public void Seal(Guid? authorizedById)
    {
        EnsureOpen();
        if (_lines.Count == 0) throw new DomainException("sale.empty", "No hay productos en la venta.");
        if (BranchId == Guid.Empty)
            throw new InvalidOperationException("La venta se emite con su sede (SetSite).");

        // Totals are assigned before the payment check. If the check throws, the document stays
        // open with these totals set, and Seal can run again after the payments are corrected.
        Gross = _lines.Sum(l => l.Gross);
        DiscountTotal = _lines.Sum(l => l.Discount);
        BaseTotal = _lines.Sum(l => l.Base);
        TaxTotal = _lines.Sum(l => l.Tax);
        LiquorTaxTotal = _lines.Sum(l => l.LiquorTax);
        Total = _lines.Sum(l => l.Total);

        // Equivalente en moneda de referencia (precios en dólar con la tasa
        // del día); a moneda base se convierte en reportes.
        ReferenceTotal = PriceRate is > 0 and not 1
            ? decimal.Round(Total / PriceRate, 2, MidpointRounding.AwayFromZero)
            : Total;

        // This sums Amount, not Tendered. A cash payment of 80 with 100 tendered adds 80 here, and
        // its change of 20 stays outside the check.
        var paid = _payments.Sum(p => p.Amount);
        var due = Total + Tip + IgtfAmount;
        // Total leaves out the tip and the IGTF, but payments must cover all three, and the match
        // must be exact. With lines totalling 100, a tip of 10 and IGTF of 3, the payment amounts
        // must add up to 113. Cash change is not counted because Amount holds only the applied
        // value.
        if (paid != due)
            throw new DomainException("payment.mismatch",
                paid < due
                    ? $"Faltan {due - paid:#,0.##} por pagar."
                    : $"Los pagos superan el total en {paid - due:#,0.##}. El excedente en efectivo se entrega como cambio.");

        // The authorizer and the lock are set only after every check has passed, so a failed Seal
        // leaves the document editable.
        AuthorizedById = authorizedById;
        _sealed = true;
    }

    private void EnsureOpen()
    {
        // Every mutator that changes lines, payments or amounts calls this first, so after Seal
        // they all throw.
        if (_sealed)
            throw new DomainException("document.immutable",
                "El documento ya fue emitido.");
    }
}

/// <summary>
/// Línea de venta. Guarda un snapshot del producto y de sus impuestos: el
/// documento no cambia aunque el catálogo se edite después. Las líneas
/// se crean por el agregado, ligadas al folio de la venta.
/// </summary>
public class SaleLine
{

    /// <summary>Unidades que descuenta del inventario por cada unidad de la presentación usada.</summary>
    public decimal Factor { get; internal set; } = 1;

    /// <summary>Cuánto descuenta del inventario: la presentación usada en unidades base.</summary>
    public decimal BaseQuantity => Quantity * Factor;

    /// <summary>
    /// The string snapshot fields are set to empty so an instance built this way never holds null
    /// in them.
    /// </summary>
    private SaleLine() { ProductCode = ProductName = Unit = TaxCode = string.Empty; }

    internal SaleLine(Guid saleId, int lineNo, Guid productId, string code, string name,
        Guid? categoryId, string unit, decimal quantity, decimal unitPrice, CalcLineResult calc,
        string taxCode, TaxKind taxKind, decimal taxPercent, decimal unitCost, int? originalLineNo)
    {
        SaleId = saleId;
        LineNo = lineNo;
        ProductId = productId;
        ProductCode = code;
        ProductName = name;
        CategoryId = categoryId;
        Unit = unit;
        Quantity = quantity;
        UnitPrice = unitPrice;
        Gross = calc.Gross;
        Discount = calc.DiscountTotal;
        Base = calc.Base;
        Tax = calc.Tax;
        LiquorTax = calc.LiquorTax;
        Total = calc.Total;
        TaxCode = taxCode;
        TaxKind = taxKind;
        TaxPercent = taxPercent;
        UnitCost = unitCost;
        OriginalLineNo = originalLineNo;
    }

    public Guid SaleId { get; private set; }
    public int LineNo { get; private set; }
    public Guid ProductId { get; private set; }

    // Snapshot del producto.
    public string ProductCode { get; private set; }
    public string ProductName { get; private set; }
    public Guid? CategoryId { get; private set; }
    public string Unit { get; private set; }

    public decimal Quantity { get; private set; }
    public decimal UnitPrice { get; private set; }
    public decimal Gross { get; private set; }
    public decimal Discount { get; private set; }
    public decimal Base { get; private set; }
    public decimal Tax { get; private set; }
    public decimal LiquorTax { get; private set; }
    public decimal Total { get; private set; }

    /// <summary>Código del impuesto congelado.</summary>
    public string TaxCode { get; private set; }
    public TaxKind TaxKind { get; private set; }
    public decimal TaxPercent { get; private set; }

    /// <summary>Costo unitario al momento de vender; base del margen y del libro del producto.</summary>
    public decimal UnitCost { get; internal set; }

    /// <summary>Seriales que entraron en esta línea, separados por coma.</summary>
    public string? Serials { get; internal set; }

    /// <summary>Texto libre de la línea; null cuando no hay.</summary>
    public string? Note { get; internal set; }

    public string? Consumption { get; private set; }

    /// <summary>
    /// This method has no lock of its own, so it can change a line after its sale is sealed.
    /// </summary>
    public void SetConsumption(string? consumption)
    {
        Consumption = string.IsNullOrWhiteSpace(consumption) ? null : consumption;
    }

    /// <summary>Línea de cortesía.</summary>
    public bool IsCourtesy { get; internal set; }

    /// <summary>Promoción aplicada a la línea; null cuando no hay.</summary>
    public string? Promotion { get; internal set; }
    /// <summary>Solo en las devoluciones: línea de la venta original que se revierte.</summary>
    public int? OriginalLineNo { get; private set; }
}

/// <summary>
/// Una forma de cobro de la venta: efectivo, tarjeta u otro medio.
/// </summary>
public class SalePayment
{
    /// <summary>Tasa de la moneda al cobrar; vale 1 en moneda base.</summary>
    public decimal Rate { get; private set; } = 1;
    /// <summary>
    /// Rate keeps its default of 1 here until WithForeign sets it.
    /// </summary>
    private SalePayment() { }

    internal SalePayment(Guid saleId, int lineNo, PaymentMethod method, decimal amount,
        decimal tendered, decimal change, string? cardBrand, string? cardLast4, string? approvalCode)
    {
        SaleId = saleId;
        LineNo = lineNo;
        Method = method;
        Amount = amount;
        Tendered = tendered;
        Change = change;
        CardBrand = cardBrand;
        CardLast4 = cardLast4;
        ApprovalCode = approvalCode;
    }

    public Guid SaleId { get; private set; }
    public int LineNo { get; private set; }
    public PaymentMethod Method { get; private set; }

    /// <summary>Valor aplicado a la venta.</summary>
    public decimal Amount { get; private set; }

    /// <summary>Valor recibido, para calcular el cambio.</summary>
    public decimal Tendered { get; private set; }
    public decimal Change { get; private set; }

    public string? CardBrand { get; private set; }
    public string? CardLast4 { get; private set; }
    public string? ApprovalCode { get; private set; }

    /// <summary>Nombre visible del medio al cobrar.</summary>
    public string? MethodName { get; internal set; }
    /// <summary>Referencia del pago (transferencia, pago móvil o transacción de la terminal).</summary>
    public string? Reference { get; internal set; }
    /// <summary>Puntero a lo que descuenta el cobro (crédito del cliente, bono, pase); null cuando no lo descuenta.</summary>
    public Guid? LinkedId { get; internal set; }

    /// <summary>Moneda en que se entregó lo cobrado de esta forma.</summary>
    public string? Currency { get; private set; }
    /// <summary>Lo aplicado en esa moneda.</summary>
    public decimal ForeignAmount { get; private set; }
    public decimal ForeignTendered { get; private set; }
    /// <summary>Tipo de tasa aplicada al convertir; queda guardado con el documento.</summary>
    public Guid? RateTypeId { get; private set; }
    /// <summary>Moneda en que se dio el cambio cuando se pagó de más; null cuando no hubo devuelta en divisa.</summary>
    public string? ChangeCurrency { get; private set; }
    /// <summary>Lo que se entregó de vuelta en esa moneda.</summary>
    public decimal ChangeForeign { get; private set; }

    internal SalePayment WithForeign(ForeignTender? foreign)
    {
        // Without a foreign tender the payment keeps Rate 1 and no currency fields.
        if (foreign is null) return this;
        if (foreign.Rate <= 0) throw new DomainException("rate.value", "La tasa del pago debe ser mayor que cero.");
        // The amount applied in the foreign currency must be positive and cannot exceed what was
        // handed over.
        if (foreign.Amount <= 0 || foreign.Tendered < foreign.Amount)
            throw new DomainException("payment.foreign_amount", "El valor entregado en divisa no cubre lo que se aplica a la venta.");

        Currency = foreign.Currency.Trim().ToUpperInvariant();
        ForeignAmount = foreign.Amount;
        ForeignTendered = foreign.Tendered;
        Rate = foreign.Rate;
        RateTypeId = foreign.RateTypeId;
        ChangeCurrency = string.IsNullOrWhiteSpace(foreign.ChangeCurrency) ? null : foreign.ChangeCurrency.Trim().ToUpperInvariant();
        ChangeForeign = foreign.ChangeForeign;
        // Returning the same instance lets the call chain after the object initializer inside the
        // Add call.
        return this;
    }
}
