namespace Lanverex.Domain.Sales;

/// <summary>
/// Línea de entrada al cálculo puro: cantidad, precio unitario, descuento propio y
/// alícuota de IVA efectiva (ya consolidada por el llamador, incluido el fallback
/// del documento). LiquorTaxPerUnit es el impuesto interno con monto fijo por
/// unidad (cigarrillos: UTA + específico); 0 = sin impuesto interno.
/// </summary>
public sealed record CalcLine(decimal Quantity, decimal UnitPrice, Discount LineDiscount, decimal TaxPercent, decimal LiquorTaxPerUnit = 0m);

/// <summary>
/// Resultado por línea. LiquorTax es la porción de Total correspondiente al impuesto
/// interno (monto fijo por unidad), extraída primero del total. Base + Tax = Total − LiquorTax.
/// </summary>
public sealed record CalcLineResult(decimal Gross, decimal LineDiscount, decimal TotalDiscountShare, decimal Total, decimal Base, decimal Tax, decimal LiquorTax = 0m)
{
    /// <summary>Descuento total aplicado a la línea (propio + reparto del global).</summary>
    public decimal DiscountTotal => LineDiscount + TotalDiscountShare;

    /// <summary>
    /// Porcentaje real descontado sobre el bruto.
    /// </summary>
    public decimal EffectiveDiscountPercent => Gross == 0 ? 0 : Math.Round(DiscountTotal * 100 / Gross, 2);
}

/// <summary>
/// Built by SaleCalculator.Calculate as sums over Lines, so Total = Gross − Discount and Base + Tax
/// + LiquorTax = Total. Gross sums the per-line rounded gross, not raw quantity × price.
/// </summary>
public sealed record CalcResult(IReadOnlyList<CalcLineResult> Lines, decimal Gross, decimal Discount, decimal Base, decimal Tax, decimal Total, decimal LiquorTax = 0m);
