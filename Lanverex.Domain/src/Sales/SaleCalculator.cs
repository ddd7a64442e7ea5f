using Lanverex.Domain.Common;

namespace Lanverex.Domain.Sales;

/// <summary>
/// Cálculo puro de importes de venta. La discriminación de IVA es siempre por línea y
/// el descuento global se prorratea antes de discriminar (neteo correcto). Reglas:
/// bruto = qty × precio redondeado; LiquorTax = monto fijo por
/// unidad, extraído primero del total (IVA va sobre lo que queda); Base + Tax = Total
/// − LiquorTax exacto ⇒ ΣBase + ΣTax = TotalDoc − ΣLiquorTax; el resto de prorrateo
/// se absorbe en la línea mayor (retorno anticipado si amount = 0).
/// </summary>
public static class SaleCalculator
{
    public static CalcResult Calculate(IReadOnlyList<CalcLine> lines, Discount totalDiscount, RoundingPolicy policy)
    {
        totalDiscount.Validate();

        var gross = new decimal[lines.Count];
        var lineDisc = new decimal[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            lines[i].LineDiscount.Validate();
            gross[i] = policy.Round(lines[i].Quantity * lines[i].UnitPrice);
            lineDisc[i] = lines[i].LineDiscount.AmountOver(gross[i], policy);
        }

        // Net amounts after line discounts are the proration weights; the global discount is
        // computed once on their sum, then spread.
        var netGross = gross.Select((g, i) => g - lineDisc[i]).ToArray();
        var netGrossSum = netGross.Sum();
        var totalDiscountTotal = totalDiscount.AmountOver(netGrossSum, policy);
        var totalDiscountLines = Distribute(totalDiscountTotal, netGross, policy);

        var results = new List<CalcLineResult>(lines.Count);
        for (var i = 0; i < lines.Count; i++)
        {
            var total = netGross[i] - totalDiscountLines[i];
            var liquorTax = LiquorTaxFor(lines[i].Quantity, lines[i].LiquorTaxPerUnit);
            results.Add(Split(gross[i], lineDisc[i], totalDiscountLines[i], total, lines[i].TaxPercent, liquorTax));
        }

        return new CalcResult(results, gross.Sum(), results.Sum(r => r.DiscountTotal), results.Sum(r => r.Base), results.Sum(r => r.Tax), results.Sum(r => r.Total), results.Sum(r => r.LiquorTax));
    }

    /// <summary>
    /// Monto fijo del impuesto interno: |cantidad| × monto por unidad, redondeado
    /// a entero (sin política de redondeo de moneda).
    /// </summary>
    public static decimal LiquorTaxFor(decimal quantity, decimal perUnit)
        => perUnit > 0 ? Math.Round(Math.Abs(quantity) * perUnit, 0, MidpointRounding.AwayFromZero) : 0m;

    /// <summary>
    /// Divide el total de línea en base imponible (extracción fiscal del neto) e IVA.
    /// El impuesto interno se descuenta primero: el IVA se extrae sobre el excedente.
    /// El residuo de redondeo se absorbe en el IVA para cerrar exacto contra el total.
    /// </summary>
    public static CalcLineResult Split(decimal gross, decimal lineDiscount, decimal totalDiscountShare, decimal total, decimal taxPercent, decimal liquorTax)
    {
        // Flooring the clamp's max at zero keeps min ≤ max, as Math.Clamp requires, and zeroes the
        // excise on negative totals.
        var liquor = Math.Clamp(liquorTax, 0m, Math.Max(total, 0m));
        // Total 131, excise 10, VAT 21 %: base = 121 / 1.21 = 100.00, tax 21.00. Tax takes the
        // rounding residual, so the parts sum exactly to total.
        var basePart = Math.Round((total - liquor) / (1m + taxPercent / 100m), 2, MidpointRounding.AwayFromZero);
        return new CalcLineResult(gross, lineDiscount, totalDiscountShare, total, basePart, total - liquor - basePart, liquor);
    }

    private static decimal[] Distribute(decimal amount, decimal[] weights, RoundingPolicy policy)
    {
        var result = new decimal[weights.Length];
        var sum = weights.Sum();
        // Zero amount or all-zero weights leave every share zero and avoid dividing by zero.
        if (amount == 0 || sum == 0) return result;

        for (var i = 0; i < weights.Length; i++)
            result[i] = policy.Round(amount * weights[i] / sum);

        // Amount 10 over three equal weights, if each rounds to 3.33: the 0.01 left goes to the
        // first line holding the largest weight.
        var diff = amount - result.Sum();
        if (diff != 0)
        {
            var index = Array.IndexOf(weights, weights.Max());
            result[index] += diff;
        }

        return result;
    }
}
