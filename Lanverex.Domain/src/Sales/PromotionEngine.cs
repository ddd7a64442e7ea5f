/*
 * Works out, for each line of an order, the discount from quantity promotions and the share of a
 * coupon. Apply first notes, per line, the non-quantity price rule that gives the lowest price
 * from the catalog price. Quantity rules then run one at a time, and each claims the lines it
 * groups so later quantity rules skip them. Whatever remains of the coupon step is checked against
 * the minimum purchase and spread over the eligible lines. Results keep the input order of the
 * lines.
 */
using Lanverex.Domain.Common;
using Lanverex.Domain.Restaurant;

namespace Lanverex.Domain.Sales;

public sealed record PromoLine(
    Guid ProductId,
    Guid? CategoryId,
    Guid? BrandId,
    decimal Quantity,
    decimal UnitPrice,
    decimal CatalogPrice,
    bool IsCourtesy);

public sealed record PromoLineResult(decimal PromotionDiscount, decimal CouponDiscount, string? Promotion)
{
    /// <summary>
    /// The full amount the line loses, promotion and coupon together.
    /// </summary>
    public decimal Total => PromotionDiscount + CouponDiscount;
}

public sealed record PromoResult(
    IReadOnlyList<PromoLineResult> Lines,
    decimal CouponDiscount,
    string? CouponMessage)
{
    /// <summary>
    /// The coupon total is a separate field because the line shares always add up to it.
    /// </summary>
    public decimal PromotionDiscount => Lines.Sum(l => l.PromotionDiscount);
}

/// <summary>
/// Resuelve las reglas de venta y el cupón sobre las líneas de un pedido.<br/>
/// Las reglas de <b>cantidad</b> (tipo 3 por 2) cuentan juntas las unidades de todas las
/// líneas que encajan, y por cada tanda de <c>BuyQuantity</c> descuentan las unidades más
/// baratas que no se pagan. El cupón reparte su monto entre las líneas que lo admiten, en
/// proporción a su importe; si no es acumulable, sólo entre las que no tienen promoción.
/// </summary>
public static class PromotionEngine
{
    public static PromoResult Apply(
        IReadOnlyList<PromoLine> lines,
        IReadOnlyList<PriceRule> rules,
        DateTime localNow,
        Coupon? coupon,
        string? couponBlocked,
        RoundingPolicy policy)
    {
        // These three arrays run in parallel with lines and are filled by index.
        var promo = new decimal[lines.Count];
        var names = new string?[lines.Count];
        var quantityCovered = new bool[lines.Count];

        // Reglas por importe que rebajan el precio de cada línea.
        var active = rules.Where(r => r.IsActiveAt(localNow)).ToList();
        // The chosen price rule is never applied here; it only settles conflicts and names, and
        // UnitPrice is taken as already reflecting it. Rule is null when none applies.
        var best = lines
            .Select(l => (Line: l, Rule: active
                .Where(r => !r.IsQuantityRule && r.AppliesTo(l.ProductId, l.CategoryId, l.BrandId))
                .OrderBy(r => r.Apply(l.CatalogPrice))
                .FirstOrDefault()))
            .ToArray();
        // Higher Priority goes first and ties are broken by Name, so the order is fixed from one
        // run to the next.
        foreach (var rule in active
            .Where(r => r.IsQuantityRule)
            .OrderByDescending(r => r.Priority)
            .ThenBy(r => r.Name))
        {
            var group = new List<(int Line, decimal Unit)>();
            var members = new List<int>();
            for (var i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                // Only whole, positive, non-courtesy quantities that no earlier quantity rule has
                // claimed can join the group.
                if (quantityCovered[i] || l.IsCourtesy || l.Quantity <= 0 || l.Quantity != decimal.Truncate(l.Quantity)
                    || !rule.AppliesTo(l.ProductId, l.CategoryId, l.BrandId))
                    continue;

                var priceRule = best[i].Rule;
                // The line keeps its price rule when the two cannot stack and the price rule's
                // priority is equal or higher.
                if (priceRule is not null && (!priceRule.Stackable || !rule.Stackable)
                    && priceRule.Priority >= rule.Priority)
                    continue;

                members.Add(i);
                // When the quantity rule displaces the price rule, units are valued at catalog
                // price; otherwise at the reduced UnitPrice.
                var unit = priceRule is not null && (!priceRule.Stackable || !rule.Stackable)
                    ? l.CatalogPrice : l.UnitPrice;
                for (var unit_i = 0; unit_i < (int)l.Quantity; unit_i++)
                    group.Add((i, unit));
            }

            // Integer division counts full batches; for example, 7 units under buy 3 pay 2 gives
            // 7/3 = 2 batches × 1 = 2 free units.
            var discounted = group.Count / rule.BuyQuantity * (rule.BuyQuantity - rule.PayQuantity);
            if (discounted == 0)
                continue;

            var alreadyPaid = new decimal[lines.Count];
            // The cheapest units go free, and alreadyPaid adds up their value per line.
            foreach (var pick in group.OrderBy(u => u.Unit).Take(discounted))
                alreadyPaid[pick.Line] += pick.Unit;
            foreach (var i in members)
            {
                // Every member is claimed, even one with no free units, so lower-priority quantity
                // rules leave it alone.
                quantityCovered[i] = true;
                if (alreadyPaid[i] <= 0)
                    continue;

                var line = lines[i];
                var priceRule = best[i].Rule;
                // This removes the price rule's cut already in UnitPrice so it is not counted
                // twice. For example, catalog 100, unit 80, qty 3: inPrice 60, and one free unit
                // of 100 gives 40.
                var inPrice = priceRule is not null && (!priceRule.Stackable || !rule.Stackable)
                    ? (line.CatalogPrice - line.UnitPrice) * line.Quantity
                    : 0m;
                var discount = policy.Round(Math.Max(0, alreadyPaid[i] - inPrice));
                if (discount <= 0)
                    continue;

                // Caps the discount at the line's rounded amount.
                promo[i] = Math.Min(discount, policy.Round(line.Quantity * line.UnitPrice));
                names[i] = rule.Name;
            }
        }
        // Only lines that are actually priced below catalog carry the price rule's name.
        for (var i = 0; i < lines.Count; i++)
            names[i] ??= best[i].Rule is { } rule && lines[i].UnitPrice < lines[i].CatalogPrice
                ? rule.Name : null;

        // El cupón.
        var couponShare = new decimal[lines.Count];
        var couponDiscount = 0m;
        // A message given by the caller passes straight through and skips the coupon step.
        var couponMessage = couponBlocked;
        if (coupon is not null && couponBlocked is null)
        {
            // A non-stackable coupon avoids any line that has a promotion discount or name.
            var eligible = Enumerable.Range(0, lines.Count)
                .Where(i => !lines[i].IsCourtesy && (coupon.Stackable || promo[i] == 0 && names[i] is null))
                .ToList();
            var add = eligible
                .Select(i => policy.Round(lines[i].Quantity * lines[i].UnitPrice) - promo[i])
                .ToList();
            var eligibleSum = add.Sum();
            // El mínimo de compra mide la venta antes del cupón: las rebajas que acaban de
            // aplicarse cuentan, que es lo que el cliente pagaría sin el cupón.
            var total = Enumerable.Range(0, lines.Count)
                .Sum(i => policy.Round(lines[i].Quantity * lines[i].UnitPrice) - promo[i]);

            if (eligible.Count == 0 || eligibleSum <= 0)
                couponMessage = "Ningún producto de la venta admite el cupón (ya tienen otra promoción).";
            else if (total < coupon.MinPurchase)
                couponMessage = $"El cupón aplica desde una compra de {coupon.MinPurchase:N0}.";
            else
            {
                // For example, 10 % of an eligible 350 gives 35; a fixed amount never exceeds the
                // eligible sum.
                couponDiscount = coupon.Kind == CouponKind.Percent
                    ? policy.Round(eligibleSum * coupon.Value / 100m)
                    : Math.Min(policy.Round(coupon.Value), eligibleSum);
                var left = couponDiscount;
                for (var e = 0; e < eligible.Count; e++)
                {
                    // For example, 30 over lines of 100 and 200 gives 10, and the last line takes
                    // the remaining 20 so rounding leaves nothing behind.
                    var portion = e == eligible.Count - 1 ? left : Math.Min(left, policy.Round(couponDiscount * add[e] / eligibleSum));
                    couponShare[eligible[e]] = portion;
                    left -= portion;
                }
            }
        }

        return new PromoResult(
            Enumerable.Range(0, lines.Count)
                .Select(i => new PromoLineResult(promo[i], couponShare[i], names[i]))
                .ToList(),
            couponDiscount,
            couponMessage);
    }
}
