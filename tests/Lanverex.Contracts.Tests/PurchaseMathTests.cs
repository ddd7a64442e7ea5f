/*
 * Checks PurchaseMath.Compute and NewAverage with small hand-worked purchases. The cases cover
 * spreading charges into unit cost, line and global discounts, tax taken out of tax-included
 * costs, retentions and the moving average cost.
 */
namespace Lanverex.Contracts.Tests;

public class PurchaseMathTests
{
    [Fact]
    public void Totals_spread_cost_charges_and_withhold_on_base_plus_charges()
    {
        // Subtotal is 2×50 + 1×100 = 200; the 20 charge added to cost is spread by value, 10 to
        // each line, which adds 5 per unit on the first line (55) and 10 on the second (110).
        var t = PurchaseMath.Compute(
            [new PurchaseMathLine(2, 50m, 0m, 19m), new PurchaseMathLine(1, 100m, 0m, 0m)], 0m,
            [new PurchaseMathCharge(20m, 0m, AddToCost: true)],
            [new PurchaseMathRetention(RetentionType.Source, 2.5m, 0m)], vatAsCost: false);

        Assert.Equal([55m, 110m], t.Lines.Select(l => l.NetUnitCost));
        // Tax is 19 % of the first line's 100, which is 19, so the total is 200 + 20 + 19 = 239.
        Assert.Equal((200m, 20m, 19m, 239m), (t.Subtotal, t.Charges, t.Tax, t.Total));
        // The retention is taken on base plus charges, and the payable is 239 − 6 = 233.
        Assert.Equal((6m, 233m), (t.RetentionTotal, t.Payable));
    }

    [Fact]
    public void Discounts_take_the_line_percent_then_prorate_the_global_one_capped_at_the_net()
    {
        PurchaseMathLine[] lines = [new(1, 100m, 10m, 0m), new(1, 200m, 0m, 0m), new(1, 10m, 0m, 0m)];

        // The first line loses 10 % (10), so the nets are 90, 200 and 10, a total of 300; the
        // global 10 is shared 10×90/300 = 3, 10×200/300 = 6.67 and 10×10/300 = 0.33.
        var t = PurchaseMath.Compute(lines, 10m, null, null, vatAsCost: false);
        Assert.Equal([3m, 6.67m, 0.33m], t.Lines.Select(l => l.GlobalDiscount));
        Assert.Equal((10m, 290m), (t.LineDiscounts, t.Subtotal));

        // A global 1,000 is capped at the 290 left after line discounts, so the total discount is
        // 10 + 290 = 300 and nothing is left to pay.
        var capped = PurchaseMath.Compute(lines, 1000m, null, null, vatAsCost: false);
        Assert.Equal((300m, 0m), (capped.TotalDiscount, capped.Total));
    }

    [Fact]
    public void Taxes_come_out_of_tax_included_costs_and_group_by_rate_with_the_charges()
    {
        // The 119 cost includes 19 % tax, so it splits into a base of 100 and tax of 19.
        var t = PurchaseMath.Compute(
            [new PurchaseMathLine(1, 119m, 0m, 19m), new PurchaseMathLine(1, 50m, 0m, 0m)], 0m,
            [new PurchaseMathCharge(10m, 19m, AddToCost: false)],
            [new PurchaseMathRetention(RetentionType.Vat, 15m, 0m)], vatAsCost: false, costsIncludeVat: true);

        Assert.Equal((100m, 19m), (t.Lines[0].Base, t.Lines[0].Tax));
        // The 19 % group takes the 100 line base plus the 10 charge, 110, with tax 20.9.
        Assert.Equal([new PurchaseTaxGroup(19m, 110m, 20.9m), new PurchaseTaxGroup(0m, 50m, 0m)], t.TaxGroups);
        // The total is 100 + 50 + 10 + 20.9 = 180.9; the VAT retention works on the tax, 15 % of
        // 20.9, asserted as 3.
        Assert.Equal((180.9m, 3m), (t.Total, t.RetentionTotal));
    }

    /// <summary>
    /// With 10 units at 100 on hand, buying 5 at 130 gives (1,000 + 650) / 15 = 110.
    /// </summary>
    [Theory]
    [InlineData(10, 100, 5, 130, 110)]   // moving weighted average
    [InlineData(-3, 100, 5, 130, 130)]   // negative stock counts as zero
    [InlineData(0, 100, 0, 130, 130)]    // nothing left: the entered cost
    public void New_average_cost_after_a_purchase(decimal stock, decimal average, decimal qty, decimal cost, decimal expected)
        => Assert.Equal(expected, PurchaseMath.NewAverage(stock, average, qty, cost));
}
