using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Inventory;

// ════════════════════════════════════════════════════════════════════════════════════════════════
//   Hoja de factura de proveedor.
// ════════════════════════════════════════════════════════════════════════════════════════════════

public sealed class PurchaseSheetModel
{
    public DateTime? InvoiceDate { get; set; } = DateTime.Today;
    public Guid? SupplierId { get; set; }

    public string? SupplierName { get; set; }
    public string? SupplierTaxId { get; set; }
    public int SupplierCreditDays { get; set; }
    public string? Invoice { get; set; }
    public string? ControlNumber { get; set; }
    public Guid? WarehouseId { get; set; }
    public Guid? OrderId { get; set; }
    public string? Notes { get; set; }

    public PayMethod PaidWith { get; set; } = PayMethod.Cash;
    public bool OnCredit { get; set; }
    public DateTime? DueOn { get; set; }

    /// <summary>Un proveedor puede ponerse al día de varias maneras a la vez (efectivo y transferencia).</summary>
    public List<PurchaseSheetPayment> Payments { get; set; } = new();

    /// <summary>Si no hay pagos, crea uno por el resto con el método de la factura (o a crédito).</summary>
    public List<PurchaseSheetPayment> EnsurePayments()
    {
        // On credit, the single payment is a Credit one; otherwise its kind comes from PaidWith.
        if (Payments.Count == 0)
            Payments.Add(new() { Kind = OnCredit ? PurchasePayKind.Credit : PurchaseSheetPayment.KindOf(PaidWith), Rest = true });
        return Payments;
    }

    /// <summary>El importe de un pago; el del resto es lo que falta tras los demás, nunca negativo.</summary>
    public decimal AmountOf(PurchaseSheetPayment p, decimal payable) =>
        p.Rest
            ? Math.Max(0m, payable - Payments.Where(x => !x.Rest).Sum(x => x.Amount))
            : p.Amount;

    /// <summary>
    /// Negative when fixed payments exceed the payable amount, for example 120 against 100 gives
    /// -20.
    /// </summary>
    public decimal Unassigned(decimal payable) => payable - Payments.Sum(p => AmountOf(p, payable));

    /// <summary>
    /// The credit share is the part that isn't paid into the cash box now.
    /// </summary>
    public decimal CreditAmount(decimal payable) =>
        Payments.Where(p => p.Kind == PurchasePayKind.Credit).Sum(p => AmountOf(p, payable));

    public List<Guid>                     RetentionIds      { get; set; } = new();
    public List<PurchaseSheetRetention>   ManualRetentions  { get; set; } = new();

    public List<PurchaseSheetCharge> Charges { get; set; } = new();
    public List<PurchaseSheetDiscount> Discounts { get; set; } = new();

    public List<PurchaseSheetLine> Lines { get; set; } = new();

    public bool RoundPrices { get; set; } = true;

    public IReadOnlyList<PurchaseMathLine> MathLines => [.. Lines.Select(l => l.ToMath(l.UnitCost))];

    public void SetCostsIncludeVat(bool value)
    {
        CostsIncludeVat = value;
        // Only lines with a typed total get a new unit cost. The other lines keep their cost, so
        // their total changes.
        foreach (var l in Lines) l.Refit(value);
    }

    public IReadOnlyList<PurchaseMathCharge> MathCharges =>
        [.. Charges.Select(c => new PurchaseMathCharge(c.Amount, c.TaxPercent, c.AddToCost))];

    /// <summary>
    /// The percentage is clamped to 0–100 and rounded to cents, away from zero: 1000.50 × 12.5% =
    /// 125.0625 gives 125.06. A fixed amount is only floored at 0.
    /// </summary>
    public static decimal DiscountValue(PurchaseSheetDiscount d, decimal afterLineDiscounts) =>
        d.IsPercent
            ? Math.Round(afterLineDiscounts * Math.Clamp(d.Value, 0m, 100m) / 100m, 2, MidpointRounding.AwayFromZero)
            : Math.Max(d.Value, 0m);

    /// <summary>Descuentos sobre el subtotal DESPUÉS de los de línea: el porcentaje se calcula una vez sobre ese subtotal, y el importe directo, tal cual.</summary>
    public decimal DiscountTotal(decimal afterLineDiscounts) => Discounts.Sum(d => DiscountValue(d, afterLineDiscounts));

    /// <summary>Pasa el descuento único a la lista de descuentos, con el mismo valor.</summary>
    public void Upgrade()
    {
        // TotalDiscount is zeroed even when the list already has entries, so running this twice
        // never adds the discount twice.
        if (TotalDiscount > 0 && Discounts.Count == 0)
            Discounts.Add(new() { Description = "DESCUENTO", Value = TotalDiscount, IsPercent = DiscountIsPercent });
        TotalDiscount = 0;
    }

    public decimal TotalDiscount { get; set; }
    public bool DiscountIsPercent { get; set; }
    public bool VatAsCost { get; set; }

    public bool PosTicket { get; set; }

    public bool CostsIncludeVat { get; set; }
}

public sealed class PurchaseSheetPayment
{
    public PurchasePayKind Kind { get; set; }

    public decimal Amount { get; set; }
    public bool Rest { get; set; }

    /// <summary>
    /// Any method without its own kind maps to cash.
    /// </summary>
    public static PurchasePayKind KindOf(PayMethod m) => m switch
    {
        PayMethod.Transfer => PurchasePayKind.Transfer,
        PayMethod.Card => PurchasePayKind.Card,
        PayMethod.Advance => PurchasePayKind.Advance,
        _ => PurchasePayKind.Cash,
    };

    /// <summary>El método con el que se abona a caja; `null` si queda a deber y no se cobra nada.</summary>
    public PayMethod? Method => Kind switch
    {
        PurchasePayKind.Cash => PayMethod.Cash,
        PurchasePayKind.Transfer => PayMethod.Transfer,
        PurchasePayKind.Card => PayMethod.Card,
        PurchasePayKind.Advance => PayMethod.Advance,
        _ => null,
    };

    public static string Name(PurchasePayKind k) => k switch
    {
        PurchasePayKind.Cash => "Efectivo",
        PurchasePayKind.Transfer => "Transferencia",
        PurchasePayKind.Card => "Tarjeta",
        PurchasePayKind.Advance => "Anticipo",
        _ => "Crédito",
    };
}

/// <summary>
/// Descuento sobre el total de la factura DESPUÉS del descuento de línea. El porcentaje se calcula
/// una vez sobre ese subtotal; el importe directo se toma tal cual.
/// </summary>
public sealed class PurchaseSheetDiscount
{
    public string Description { get; set; } = "DESCUENTO COMERCIAL";
    public decimal Value { get; set; }
    public bool IsPercent { get; set; } = true;
}

/// <summary>Retención manual: tipo, tarifa y base opcional.</summary>
public sealed class PurchaseSheetRetention
{
    public RetentionType Kind { get; set; } = RetentionType.Vat;
    public string Name { get; set; } = "";
    public decimal RatePercent { get; set; }

    public decimal? Base { get; set; }
}

public sealed class PurchaseSheetLine
{
    public Guid ProductId { get; set; }

    public Guid? GroupId { get; set; }
    public string? GroupName { get; set; }

    public Guid? PresentationId { get; set; }
    public string? PresentationName { get; set; }
    public bool TracksLots { get; set; }
    public bool TracksSerials { get; set; }

    public string? Lot { get; set; }
    public DateTime? Expires { get; set; }
    public string? Serials { get; set; }
    public decimal Stock { get; set; }
    public decimal AverageCost { get; set; }

    public decimal UnitCost { get; set; }
    /// <summary>Coste registrado la vez anterior.</summary>
    public decimal? LastCost { get; set; }
    public decimal TaxPercent { get; set; }

    /// <summary>Impuestos por producto: alcoholes y refrescos azucarados (por unidad) y ultraprocesados (porcentaje).</summary>
    public bool HasLiquorTax { get; set; }
    public decimal LiquorTaxPerUnit { get; set; }
    public bool HasSugaryDrinkTax { get; set; }
    public decimal SugaryDrinkTaxPerUnit { get; set; }
    public bool HasUltraProcessedTax { get; set; }
    public decimal UltraProcessedTaxPercent { get; set; }
    public bool HasAdditionalTaxes => HasLiquorTax || HasSugaryDrinkTax || HasUltraProcessedTax;

    public decimal ProductTaxPercent { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal Quantity { get; set; } = 1;
    public string Unit { get; set; } = "UND";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Factor { get; set; } = 1;

    public List<PurchaseSheetPrice> Prices { get; set; } = new();

    /// <summary>Las presentaciones del artículo.</summary>
    public List<PurchaseSheetPresentation> Presentations { get; set; } = new();

    /// <summary>Cambia a otra presentación y reexpresa cantidad y costos en ella.</summary>
    public void UsePresentation(PurchaseSheetPresentation? p)
    {
        // No presentation means factor 1. A factor of zero or less is ignored. Going from factor 1
        // to 12: quantity 24 becomes 2, and unit cost 1.50 becomes 18.00. Per-unit taxes scale the
        // same way.
        var next = p?.Factor ?? 1m;
        if (next <= 0) return;
        var ratio = next / Factor;
        Quantity = Math.Round(Quantity / ratio, 4, MidpointRounding.AwayFromZero);
        UnitCost = Math.Round(UnitCost * ratio, 4, MidpointRounding.AwayFromZero);
        LiquorTaxPerUnit = Math.Round(LiquorTaxPerUnit * ratio, 4, MidpointRounding.AwayFromZero);
        SugaryDrinkTaxPerUnit = Math.Round(SugaryDrinkTaxPerUnit * ratio, 4, MidpointRounding.AwayFromZero);
        Factor = next;
        PresentationId = p?.Id;
        PresentationName = p?.Name;
    }

    public string? QuantityUnit => PresentationName ?? Unit;
    /// <summary>
    /// 2 boxes of factor 12 give 24 base units.
    /// </summary>
    public decimal BaseQuantity => Quantity * Factor;

    public PurchaseMathLine ToMath(decimal unitCost) => new(
        Math.Max(Quantity, 0m),
        Math.Max(unitCost, 0m),
        DiscountPercent,
        TaxPercent,
        HasLiquorTax ? LiquorTaxPerUnit : 0m,
        HasSugaryDrinkTax ? SugaryDrinkTaxPerUnit : 0m,
        HasUltraProcessedTax ? UltraProcessedTaxPercent : 0m);

    public decimal LineTotal(bool costsIncludeVat)
    {
        var computed = TotalFor(UnitCost, costsIncludeVat);
        // Returns the typed total when the computed total is within half a cent of it, so the
        // 4-decimal unit cost doesn't make the shown amount drift from what was typed.
        return TypedTotal is { } t && Math.Abs(computed - t) < 0.005m ? t : computed;
    }
    private decimal TotalFor(decimal unitCost, bool costsIncludeVat)
        => PurchaseMath.Compute([ToMath(unitCost)], 0m, null, null, vatAsCost: false,
            costsIncludeVat: costsIncludeVat).Lines[0].Total;

    /// <summary>El monto de la línea tecleado; con él se calcula el precio unitario.</summary>
    public decimal? TypedTotal { get; set; }
    /// <summary>Costo tecleado por unidad: descarta el total tecleado.</summary>
    public void SetUnitCost(decimal cost)
    {
        UnitCost = cost;
        // Clears the typed total so later Refit calls don't overwrite a cost that was typed
        // directly.
        TypedTotal = null;
    }
    public void SetLineTotal(decimal total, bool costsIncludeVat)
    {
        // A negative total is kept as 0.
        TypedTotal = Math.Max(total, 0);
        Refit(costsIncludeVat);
    }

    /// <summary>
    /// Quantity, discount and tax changes all refit, so a typed total stays fixed and the unit cost
    /// moves instead.
    /// </summary>
    public void SetQuantity(decimal quantity, bool costsIncludeVat)
    {
        Quantity = quantity;
        Refit(costsIncludeVat);
    }
    public void SetDiscount(decimal percent, bool costsIncludeVat)
    {
        DiscountPercent = percent;
        Refit(costsIncludeVat);
    }
    public void SetTax(decimal percent, bool costsIncludeVat)
    {
        TaxPercent = percent;
        Refit(costsIncludeVat);
    }
    /// <summary>Busca el costo unitario que reproduce el total tecleado de la línea.</summary>
    public void Refit(bool costsIncludeVat)
    {
        if (TypedTotal is not { } total) return;
        var quantity = Math.Max(Quantity, 0m);
        var discount = 1m - Math.Clamp(DiscountPercent, 0m, 100m) / 100m;
        var ultraProcessed = HasUltraProcessedTax ? Math.Clamp(UltraProcessedTaxPercent, 0m, 100m) / 100m : 0m;
        var tax = TaxPercent / 100m;
        // Divisor for the seed only. With tax 19% and no ultra-processed tax, costs without VAT
        // give 1.19 and costs with VAT give 1. Total 119, quantity 10, no discount, without VAT:
        // seed = 119 / (10 × 1 × 1.19) = 10.0000.
        var factor = costsIncludeVat ? 1m + ultraProcessed / (1m + tax) : 1m + tax + ultraProcessed;
        var fixedPerUnit =
            (HasLiquorTax ? Math.Max(LiquorTaxPerUnit, 0) : 0m)
            + (HasSugaryDrinkTax ? Math.Max(SugaryDrinkTaxPerUnit, 0) : 0m);
        var fixedTotal = quantity * fixedPerUnit;
        // A zero quantity or a 100% discount leaves no cost that reproduces the total, so the cost
        // becomes 0 and the typed total stays.
        if (quantity <= 0 || discount <= 0) { UnitCost = 0; return; }
        var seed = Math.Max(Math.Round((total - fixedTotal) / (quantity * discount * factor),
            4, MidpointRounding.AwayFromZero), 0m);
        var best = seed;
        var bestDiff = Math.Abs(TotalFor(seed, costsIncludeVat) - total);
        // Stops as soon as a candidate hits the total exactly. Otherwise it makes up to 400
        // PurchaseMath calls. Negative candidates are skipped. A tie keeps the earlier candidate,
        // because only a strictly smaller difference replaces it.
        for (var step = 1; step <= 200 && bestDiff > 0; step++)
            foreach (var c in new[] { seed - step * 0.0001m, seed + step * 0.0001m })
                if (c >= 0)
                {
                    var diff = Math.Abs(TotalFor(c, costsIncludeVat) - total);
                    if (diff < bestDiff) { bestDiff = diff; best = c; }
                }
        UnitCost = best;
    }

    /// <summary>Los números de serie separados por coma, punto y coma o salto de línea.</summary>
    public List<string> SerialList() =>
        (Serials ?? "").Split(['\n', ',', ';'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}

/// <summary>Una presentación del producto: el factor con que el documento la expresa.</summary>
public sealed class PurchaseSheetPresentation
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public decimal Factor { get; set; }
    public string? Barcode { get; set; }
    public bool Purchase { get; set; }

    /// <summary>Solo las presentaciones con factor positivo.</summary>
    public static List<PurchaseSheetPresentation> From(IEnumerable<PosPresentationDto>? list) =>
        (list ?? []).Where(p => p.Factor > 0)
            .Select(p => new PurchaseSheetPresentation
            {
                Id = p.Id, Name = p.Name, Factor = p.Factor,
                Barcode = p.Barcode, Purchase = p.Purchase,
            })
            .ToList();
}

public sealed record SerialEntryResult(int Quantity, List<string> Serials);

public sealed class PurchaseSheetPrice
{
    public string ListName { get; set; } = "";
    public Guid? ListId { get; set; }
    public decimal Current { get; set; }
    public decimal? NewPrice { get; set; }
}

/// <summary>
/// Gasto que la factura repercute: flete, seguro, arancel. Con impuesto propio.
/// </summary>
public sealed class PurchaseSheetCharge
{
    public string Description { get; set; } = "FLETE";
    public decimal Amount { get; set; }
    public decimal TaxPercent { get; set; }
    public bool AddToCost { get; set; } = true;
}

public sealed record VariantQuantities(
    VariantMatrixDto Matrix,
    IReadOnlyDictionary<Guid, decimal> Quantities,
    decimal? UnitCost)
{
    /// <summary>Las celdas con cantidad, en el orden de los valores de la matriz.</summary>
    public IReadOnlyList<VariantCellDto> Chosen =>
        Matrix.Cells.Where(c => Quantities.GetValueOrDefault(c.ProductId) > 0)
            .OrderBy(c => Index(Matrix.Values1, c.Value1))
            .ThenBy(c => Index(Matrix.Values2, c.Value2)).ToList();

    /// <summary>Todas las variantes de la matriz, con o sin cantidad.</summary>
    public IReadOnlySet<Guid>     AllVariants => Matrix.Cells.Select(c => c.ProductId).ToHashSet();

    /// <summary>
    /// Case-insensitive. A value not in the list sorts after all the listed ones.
    /// </summary>
    private static int Index(IReadOnlyList<string> values, string value)
    {
        for (var i = 0; i < values.Count; i++)
            if (string.Equals(values[i], value, StringComparison.OrdinalIgnoreCase)) return i;
        return int.MaxValue;
    }
}
