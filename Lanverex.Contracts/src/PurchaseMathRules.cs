namespace Lanverex.Contracts;

/// <summary>
/// Renglón de entrada para el cómputo del pedido de compras: cantidad, costo unitario, descuento y alícuota de IVA,
/// más los impuestos adicionales por unidad (bebidas alcohólicas y azucaradas) y en porcentaje (ultraprocesados).
/// </summary>
public sealed record PurchaseMathLine(
    decimal Quantity,
    decimal UnitCost,
    decimal DiscountPercent,
    decimal TaxPercent,
    decimal LiquorTaxPerUnit = 0m,
    decimal SugaryDrinkTaxPerUnit = 0m,
    decimal UltraProcessedTaxPercent = 0m);

/// <summary>Cargo o descuento global del pedido; <c>AddToCost</c> indica si se suma al costo.</summary>
public sealed record PurchaseMathCharge(decimal Amount, decimal TaxPercent, bool AddToCost);

/// <summary>
/// Retención de compra: tipo, alícuota, base mínima y base fija opcional.
/// </summary>
public sealed record PurchaseMathRetention(
    RetentionType Kind,
    decimal RatePercent,
    decimal MinBase,
    decimal? FixedBase = null);

/// <summary>Resultado del cómputo por renglón.</summary>
public sealed record PurchaseLineResult(
    decimal Gross,
    decimal LineDiscount,
    decimal GlobalDiscount,
    decimal Base,
    decimal Tax,
    decimal ChargeShare,
    decimal NetUnitCost,
    decimal LiquorTax = 0m,
    decimal SugaryDrinkTax = 0m,
    decimal UltraProcessedTax = 0m)
{
    /// <summary>
    /// Sum of the extra taxes; each defaults to zero, so a line without them adds nothing. Total
    /// adds this on top of Base and Tax, so an amount already in either would count twice. Example:
    /// 1.50 + 0 + 2.00 = 3.50; with Base 100 and Tax 19, Total = 122.50.
    /// </summary>
    public decimal AdditionalTaxes => LiquorTax
        + SugaryDrinkTax
        + UltraProcessedTax;

    /// <summary>Total del renglón = Neto + IVA + impuestos adicionales.</summary>
    public decimal Total => Base + Tax + AdditionalTaxes;
}
