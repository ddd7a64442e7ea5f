namespace Lanverex.Contracts;

/// <summary>Una cantidad descompuesta en lo que vale el articulo y en lo que se paga de impuesto.</summary>
public sealed record PriceSplit(decimal Base, decimal Tax, decimal Liquor, decimal Price);

/// <summary>
/// La cuenta de precios sin impuesto. Lanverex asume una sola tasa —la del impuesto a la venta— y guarda el
/// precio con el impuesto incluido; el sin impuesto se deriva aca.
/// </summary>
public static class PriceMath
{
    /// <summary>El peso es la unidad minima de cobro.</summary>
    private static decimal Pesos(decimal v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);

    /// <summary>Desglosa el precio con impuesto en base e impuesto. El sin impuesto se redondea por separado y el impuesto absorbe la diferencia, para que entre los dos den el total centavo a centavo.</summary>
    /// <param name="liquorPerUnit">El impuesto especifico (al consumo) por unidad del producto.</param>
    public static PriceSplit Split(decimal priceWithTax, decimal taxPercent, decimal liquorPerUnit = 0)
    {
        // Negative prices count as zero. The returned Price is this clamped value, not the
        // argument.
        var price = Math.Max(priceWithTax, 0);
        // El consumo no supera el total, y el peso cierra la cuenta igual que el sin impuesto.
        var liquor = Math.Min(Pesos(Math.Max(liquorPerUnit, 0)), price);
        // Example: 11,900 at 19% with 500 of consumption tax per unit. 11,400 / 1.19 = 9,579.83,
        // which rounds to 9,580.
        var baseValue = Pesos((price - liquor) / (1 + taxPercent / 100));
        // Tax is the remainder, so Base + Tax + Liquor always equals Price. In the example above,
        // tax is 1,820.
        var tax = price - liquor - baseValue;
        return new PriceSplit(baseValue, tax, liquor, price);
    }

    /// <summary>
    /// El costo sin impuesto que corresponde a un costo con impuesto, redondeado a cuatro decimales.
    /// </summary>
    public static decimal CostWithoutTax(decimal costWithTax, decimal taxPercent, decimal liquorPerUnit = 0) =>
        Math.Round(NetPrice(Math.Max(costWithTax, 0), taxPercent, liquorPerUnit), 4, MidpointRounding.AwayFromZero);

    /// <summary>El costo con impuesto que corresponde a un costo sin impuesto, redondeado a dos decimales.</summary>
    public static decimal CostWithTax(decimal cost, decimal taxPercent, decimal liquorPerUnit = 0)
    {
        cost = Math.Max(cost, 0);
        // El consumo no supera el costo.
        var liquor = Math.Clamp(liquorPerUnit, 0, cost);
        // This rounds to cents, not to pesos: a cost of 10,000 at 19% gives 11,900.00.
        return Math.Round((cost - liquor) * (1 + taxPercent / 100) + liquor, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Si el precio con impuesto no deja ni para el costo sin impuesto — el IVA y el consumo comen el precio.</summary>
    public static bool IsBelowCost(decimal priceWithTax, decimal taxPercent, decimal cost, decimal liquorPerUnit = 0) =>
        cost > 0 && NetPrice(priceWithTax, taxPercent, liquorPerUnit) < cost;

    /// <summary>El precio sin impuesto de un precio con impuesto.</summary>
    public static decimal NetPrice(decimal priceWithTax, decimal taxPercent, decimal liquorPerUnit = 0)
    {
        // El consumo no se divide por la tasa: se resta antes y se suma despues, sin pasar del precio.
        var liquor = Math.Clamp(liquorPerUnit, 0, Math.Max(priceWithTax, 0));
        // Unlike Split, this keeps the consumption tax inside the net value and does no rounding.
        // For example, 11,900 at 19% with 500 gives 10,079.83.
        return (priceWithTax - liquor) / (1 + taxPercent / 100) + liquor;
    }


    /// <summary>
    /// El margen con el que cierra un precio: lo que queda del precio sin impuesto despues del costo, como
    /// porcentaje del precio sin impuesto y a un decimal. Sin costo o sin precio no hay margen que calcular (null);
    /// el margen es negativo si la venta no cubre el costo.
    /// </summary>
    public static decimal? MarginPercent(decimal priceWithTax, decimal taxPercent, decimal cost, decimal liquorPerUnit = 0)
    {
        if (priceWithTax <= 0 || cost <= 0) return null;
        var net = NetPrice(priceWithTax, taxPercent, liquorPerUnit);
        // Example: a price of 11,900 at 19% with a cost of 8,000 gives a net of 10,000 and a
        // margin of 20.0. MarkupPercent gives 25.0 for the same figures.
        return Math.Round((net - cost) * 100 / net, 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// El porcentaje que se le agrega al costo (costo + X% = precio sin impuesto). Lo que se agrega es neto de
    /// impuesto, o el impuesto se cobraria dos veces.
    /// </summary>
    public static decimal? MarkupPercent(decimal priceWithTax, decimal taxPercent, decimal cost, decimal liquorPerUnit = 0)
    {
        if (priceWithTax <= 0 || cost <= 0) return null;
        return Math.Round((NetPrice(priceWithTax, taxPercent, liquorPerUnit) - cost) * 100 / cost, 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>El precio con impuesto que deja ese margen sobre ese costo; si el redondeo no lo deja ni para el costo, sube de a un peso.</summary>
    public static decimal? PriceForMargin(decimal cost, decimal marginPercent, decimal taxPercent, decimal liquorPerUnit = 0)
    {
        if (cost <= 0 || marginPercent >= 100) return null;
        // A negative margin counts as zero, so the target net is never below cost. For example, a
        // cost of 8,000 at a 20% margin gives a net of 10,000, and at 19% tax the price is 11,900.
        var net = cost / (1 - Math.Max(marginPercent, 0) / 100);
        // El consumo no pasa del neto.
        var liquor = Math.Clamp(liquorPerUnit, 0, net);
        // Rounding to pesos can leave the net below cost. The loop that follows raises the price
        // one peso at a time until it covers the cost again.
        var price = Pesos((net - liquor) * (1 + taxPercent / 100) + liquor);
        // Si el redondeo deja el precio por debajo del costo, sube de a un peso.
        while (IsBelowCost(price, taxPercent, cost, liquorPerUnit)) price += 1;
        return price;
    }
}
