namespace Lanverex.Contracts;

/// <summary>Money engine of the purchase: global discount proration, taxes and costing.</summary>
/// <remarks>
/// Costing model: entering a purchase re-averages the product's cost
/// with the moving weighted average:
///     Average_new = (Stock_old · Average + Quantity · UnitCost) / (Stock_old + Quantity)
/// If the stock can be zero or negative (sale without stock, negative balance), the previous
/// stock is clamped at zero for the new average, the resulting stock is always the
/// old + entered; if the denominator is zero, the entered unit cost.
/// </remarks>
public static class PurchaseMath
{
    /// <summary>Compute the totals of a purchase from its lines, charges and retentions.</summary>
    /// <remarks>
    /// When <paramref name="vatAsCost"/> is enabled, the VAT of the lines and of the charges that
    /// enter the cost is not recovered and is added to the cost.
    ///
    /// <para><paramref name="costsIncludeVat"/> = the entered costs already include tax: after the
    /// discounts, each line's value is divided by (1 + pct/100) to obtain its base and the tax is the
    /// difference. Gross and line discounts are converted the same way and the global share is the
    /// remainder, so that the Base + tax identities remain to the cent.</para>
    /// </remarks>
    public static PurchaseTotals Compute(
        IReadOnlyList<PurchaseMathLine> lines,
        decimal totalDiscount,
        IReadOnlyList<PurchaseMathCharge>? charges,
        IReadOnlyList<PurchaseMathRetention>? retentions,
        bool vatAsCost,
        bool costsIncludeVat = false)
    {
        charges ??= [];
        retentions ??= [];

        var gross = lines.Select(l => RoundMoney(l.Quantity * l.UnitCost)).ToList();
        var lineDisc = lines.Select((l, i) =>
            RoundMoney(gross[i] * Math.Clamp(l.DiscountPercent, 0m, 100m) / 100m)).ToList();
        var b = gross.Select((g, i) => g - lineDisc[i]).ToList();

        // Math.Clamp throws when max is below min, so a negative sum of the discounted lines
        // counts as zero. Example: lines at 300.00 cap a 500 discount to 300.00.
        var descuento = b.Sum();
        totalDiscount = Math.Clamp(RoundMoney(totalDiscount), 0m, Math.Max(descuento, 0m));
        // The last line absorbs the rounding remainder, so shares add up exactly to the discount.
        var globalShare = Prorate(totalDiscount, b);
        var bases = b.Select((v, i) => v - globalShare[i]).ToList();
        List<decimal> taxes;
        if (costsIncludeVat)
        {
            // The entered cost includes tax: extract it per line after the discounts
            var conIVA = bases;
            // At 19 %, 119.00 gives base 100.00 and tax 19.00.
            bases = conIVA.Select((v, i) => ExcludeTax(v, lines[i].TaxPercent)).ToList(); // sin IVA
            taxes = conIVA.Select((v, i) => v - bases[i]).ToList();                        // IVA
            gross = gross.Select((v, i) => ExcludeTax(v, lines[i].TaxPercent)).ToList();
            lineDisc = lineDisc.Select((v, i) => ExcludeTax(v, lines[i].TaxPercent)).ToList();
            // Global share as a remainder: gross - lineDisc - base, with no independent
            // rounding — keeps the Base + tax identity level to the cent.
            globalShare = gross.Select((g, i) => g - lineDisc[i] - bases[i]).ToList();
            // The reported total reflects the value actually applied.
            totalDiscount = globalShare.Sum();
        }
        else
        {
            taxes = lines.Select((l, i) => RoundMoney(bases[i] * l.TaxPercent / 100m)).ToList();
        }

        // Every charge counts here, including those kept out of cost.
        var cargosTotal = charges.Sum(c => RoundMoney(c.Amount));
        var chargeTaxes = charges.Select(c => RoundMoney(RoundMoney(c.Amount) * c.TaxPercent / 100m)).ToList();
        // Under vatAsCost a cost charge's VAT enters line costs yet still stays in the tax total.
        var cargosCosto = charges.Select((c, i) =>
            !c.AddToCost ? 0m : RoundMoney(c.Amount) + (vatAsCost ? chargeTaxes[i] : 0m)).Sum();
        // Spread by net base; if the bases sum to zero or less, no line gets any charge.
        var chargeShare = Prorate(cargosCosto, bases);

        var resultados = lines.Select((l, i) =>
        {
            // Negative per-unit amounts count as zero; percentages are held to 0–100.
            var liquorAmount = RoundMoney(l.Quantity * Math.Max(l.LiquorTaxPerUnit, 0m));
            var sugaryAmount = RoundMoney(l.Quantity * Math.Max(l.SugaryDrinkTaxPerUnit, 0m));
            var UltraProcessedAmount = RoundMoney(bases[i] * Math.Clamp(l.UltraProcessedTaxPercent, 0m, 100m) / 100m);
            var costoLinea = bases[i] + chargeShare[i] + liquorAmount + sugaryAmount + UltraProcessedAmount
                + (vatAsCost ? taxes[i] : 0m);
            // Four decimals: 100.00 over 3 units → 33.3333. Zero or negative quantity gives 0.
            var unitCost = l.Quantity > 0
                ? Math.Round(costoLinea / l.Quantity, 4, MidpointRounding.AwayFromZero)
                : 0m;
            return new PurchaseLineResult(gross[i], lineDisc[i], globalShare[i], bases[i],
                taxes[i], chargeShare[i], unitCost, liquorAmount, sugaryAmount, UltraProcessedAmount);
        }).ToList();

        var baseTotal = bases.Sum();
        var tax = taxes.Sum() + chargeTaxes.Sum();
        // Charge rates join the groups, so a rate used only by a charge still gets one; highest
        // rate first.
        var taxGroups = lines
            .Select((l, i) => (Rate: l.TaxPercent, Base: bases[i], Tax: taxes[i]))
            .Concat(charges.Select((c, i) => (Rate: c.TaxPercent, Base: RoundMoney(c.Amount), Tax: chargeTaxes[i])))
            .GroupBy(x => x.Rate).OrderByDescending(g => g.Key)
            .Select(g => new PurchaseTaxGroup(g.Key, g.Sum(x => x.Base), g.Sum(x => x.Tax)))
            .ToList();

        // Net base plus every charge, whether or not it enters cost.
        var baseRetencion = baseTotal + cargosTotal;
        var retenciones = retentions.Select(r =>
        {
            // A fixed base skips the minimum-base test; a negative one counts as zero.
            if (r is { FixedBase: { } fijo })
                return Math.Round(Math.Max(fijo, 0m) * r.RatePercent / 100m, 0, MidpointRounding.AwayFromZero);
            if (baseRetencion < r.MinBase) return 0m;
            // VAT-kind retentions apply to the tax total. Whole units: 12345.50 → 12346.
            var baseCalculo = r.Kind == RetentionType.Vat ? tax : baseRetencion;
            return Math.Round(baseCalculo * r.RatePercent / 100m, 0, MidpointRounding.AwayFromZero);
        }).ToList();
        var retentionsTotal = retenciones.Sum();

        var total = baseTotal + cargosTotal + tax + resultados.Sum(r => r.AdditionalTaxes);
        return new PurchaseTotals(resultados, gross.Sum(), lineDisc.Sum(), totalDiscount,
            baseTotal, cargosTotal, chargeTaxes.Sum(), tax, taxGroups, retenciones, retentionsTotal,
            total, total - retentionsTotal);
    }

    /// <summary>New moving weighted average after entering a purchase.</summary>
    public static decimal NewAverage(decimal stock, decimal average, decimal quantity, decimal unitCost)
    {
        // Negative stock counts as zero. Example: 10 at 100 plus 5 at 130 → 110.
        var stockPrevio = Math.Max(stock, 0m);
        var stockNuevo = stockPrevio + quantity;
        // With nothing left, such as zero stock and zero quantity, the entered cost is returned.
        if (stockNuevo <= 0m)
            return unitCost;
        return Math.Round(
            (stockPrevio * average + quantity * unitCost) / stockNuevo, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>Markup percentage on the cost given the final sale price with tax.</summary>
    public static decimal? MarkupPercent(decimal priceWithTax, decimal taxPercent, decimal cost, decimal liquorTaxPerUnit = 0m)
    {
        if (cost <= 0m)
            return null; // margin with zero cost is undefined
        var alcohol = Math.Clamp(liquorTaxPerUnit, 0m, Math.Max(priceWithTax, 0m));
        // Inverse of PriceFor, with the liquor surcharge kept out of VAT. Price 1190, tax 19 %,
        // cost 800 → 1000 net, markup 25.00.
        var sinIVA = (priceWithTax - alcohol) / (1m + taxPercent / 100m) + alcohol;
        return Math.Round((sinIVA - cost) / cost * 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Final price with tax given the cost, the markup and the tax (ceiling rounding optional).</summary>
    public static decimal PriceFor(decimal cost, decimal markupPercent, decimal taxPercent, bool round, decimal liquorTaxPerUnit = 0m)
    {
        var sinIVA = cost * (1m + markupPercent / 100m);
        var alcohol = Math.Clamp(liquorTaxPerUnit, 0m, Math.Max(sinIVA, 0m));
        var conIVA = (sinIVA - alcohol) * (1m + taxPercent / 100m) + alcohol; // VAT applies to the base not the surcharge
        // Cost 800 at 25 % and 19 % tax → 1190; with round it goes up to 1200, while 1200 stays.
        // Otherwise whole units, midpoint away from zero.
        return round ? Math.Ceiling(conIVA / 100m) * 100m : Math.Round(conIVA, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>Apportion a whole amount among components by weight, the last component absorbs the rounding.</summary>
    private static List<decimal> Prorate(decimal amount, IReadOnlyList<decimal> weights)
    {
        var out_ = new List<decimal>(weights.Count);
        var sum = weights.Sum();
        // Zero amount or non-positive weight sum: all shares are zero, so the amount lands
        // nowhere; no weights gives an empty list.
        if (amount == 0m || sum <= 0m)
            return weights.Select(_ => 0m).ToList();
        decimal apportioned = 0m;
        for (var i = 0; i < weights.Count; i++)
        {
            // 10.00 over equal weights 1, 1, 1 → 3.33, 3.33, 3.34. After rounded earlier shares
            // the last can be off by cents, even negative: 0.01 over 1, 1, 0 → 0.01, 0.01, -0.01.
            var share = i == weights.Count - 1
                ? amount - apportioned
                : Math.Round(amount * weights[i] / sum, 2, MidpointRounding.AwayFromZero);
            out_.Add(share);
            apportioned += share;
        }
        return out_;
    }

    /// <summary>
    /// Midpoint away from zero: 2.345 → 2.35, -2.345 → -2.35.
    /// </summary>
    internal static decimal RoundMoney(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Value WITHOUT tax from a value that includes it (divides by 1 + pct/100).</summary>
    internal static decimal ExcludeTax(decimal v, decimal pct)
        => RoundMoney(v / (1m + pct / 100m));
}

/// <summary>Price of a product in a price list.</summary>
public sealed record ProductListPriceDto(Guid? ListId, string ListName, decimal Price);

/// <summary>Product data for the purchase editor: tax, stock, costs and list prices.</summary>
public sealed record PurchaseProductInfoDto(
    Guid ProductId,
    decimal TaxPercent,
    Guid TaxRateId,
    decimal Stock,
    decimal AverageCost,
    decimal? LastCost,
    IReadOnlyList<ProductListPriceDto> Prices,
    decimal? WarehouseStock = null,
    AdditionalTaxesDto? AdditionalTaxes = null);
