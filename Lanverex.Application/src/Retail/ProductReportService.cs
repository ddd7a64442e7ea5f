using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>Best-selling products and profitability: what actually generates money.
/// The reading side only: anyone allowed to view reports sees performance; there is
/// no way to move a product by means of a report.
///
/// The cost attributed to an item is the cost AT THE MOMENT OF SALE
/// (<see cref="SaleLine.UnitCost"/>), the moving-average cost the accounting entry
/// was charged with, captured when the ticket was sold and never changed since.
/// The current cost (<c>Product.Cost</c>) differs the moment a reorder moves it,
/// and profit computed against it would change the day after the sale: it would
/// not be profit but an estimate of what it would be if stock were restocked now.</summary>
public sealed class ProductReportService(
    IDataStore data, IClock clock, ReferenceData reference, CatalogService catalog, SiteScope sites)
{
    private const int MaxRanking = 500;
    private const int MinNoRotationDays = 7;
    private const int MaxNoRotationDays = 730;

    private static readonly HashSet<string> LiquorUnits = new(StringComparer.OrdinalIgnoreCase)
        { "ML", "CL", "L", "LT", "OZ", "ONZ" };

    /// <summary>The ranking with <paramref name="top"/> products (1 to 500). Revenue is the
    /// total the product was charged; a return keeps its sign, so it takes away from what
    /// was sold.</summary>
    public async Task<BestSellersDto> BestSellersAsync(
        Actor actor, DateOnly from, DateOnly to, int top, CancellationToken ct = default, SalesScope? scope = null)
    {
        actor.Require("reports.view");

        SiteFilter site = await sites.ForSalesAsync(actor, scope, ct);
        List<Line> lines = await LinesAsync(site, from, to, ct, scope);
        Dictionary<Guid, string> categories = await CategoriesAsync(ct);

        // The total covers every product, including those dropped by the quantity filter or cut by
        // top. Shares are of all revenue and need not add to 100; 250 of a 1000 total is 25.00.
        decimal total = lines.Sum(l => l.Sign * l.Total);
        List<BestSellerRow> ranking = [.. lines
            .GroupBy(l => l.ProductId)
            .Select(g => (Line: g.First(), Quantity: g.Sum(l => l.Sign * l.Quantity),
                Revenue: g.Sum(l => l.Sign * l.Total),
                Sales: g.Select(l => l.SaleId).Distinct().Count()))
            .Where(x => x.Quantity > 0)
            .OrderByDescending(x => x.Quantity)
            .ThenByDescending(x => x.Revenue)
            .Take(Math.Clamp(top, 1, MaxRanking))
            .Select((x, i) => new BestSellerRow(
                i + 1, x.Line.ProductId, x.Line.Code, x.Line.Name,
                Category(categories, x.Line.CategoryId),
                Quantity: x.Quantity, Total: x.Revenue,
                SharePercent: total == 0 ? 0 : Math.Round(x.Revenue * 100 / total, 2),
                Documents: x.Sales))];

        return new BestSellersDto(from, to, ranking, total);
    }

    /// <summary>The preparation times per product and per kitchen station. Prep is sent until
    /// preparing, cook is preparing until ready (when the preparing clock hasn't run, prep runs
    /// until ready), total is sent until ready. p90 is the 90th percentile of the totals; Late
    /// counts what reaches the minutes-late threshold (BusinessProfile.KitchenLateMinutes).</summary>
    public async Task<KitchenTimesDto> KitchenTimesAsync(
        Actor actor, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        var (start, end) = await RangeAsync(from, to, ct);
        BusinessProfile business = await reference.BusinessAsync(ct);

        // The timestamps are UTC in the database; the days are those of the business's
        // time zone, already turned into the UTC range, same as sales.
        var raw = await data.ListAsync(data.Query<DiningOrder>()
            .SelectMany(o => o.Items)
            .Where(i => i.ReadyUtc != null && i.SentUtc != null
                        && i.ReadyUtc >= start && i.ReadyUtc < end)
            .Select(i => new
            {
                i.ProductName, i.StationId, i.SentUtc, i.PreparingUtc, i.ReadyUtc
            }), ct);

        Dictionary<Guid, string> stations = (await data.ListAsync(
            data.Query<KitchenStation>(), ct)).ToDictionary(s => s.Id, s => s.Name);

        List<(string Product, string Station, double Prep, double Cook, double Total)> ready =
        [.. raw.Select(i =>
        {
            // Items with no station, or with a station id not found, all fall into the one
            // fallback label and are grouped together.
            string station = i.StationId is { } id ? stations.GetValueOrDefault(id, "Sin estación") : "Sin estación";
            // Prep: from sending until it started being prepared; if that clock
            // wasn't run, from sending until it is ready.
            DateTime began = i.PreparingUtc ?? i.ReadyUtc!.Value;
            // Before the clamp in Row, prep + cook equals total. After it, each span is clamped on
            // its own, so the averages don't have to add up.
            double prep = (began - i.SentUtc!.Value).TotalMinutes;
            double cook = (i.ReadyUtc!.Value - began).TotalMinutes;
            double total = (i.ReadyUtc.Value - i.SentUtc.Value).TotalMinutes;
            return (i.ProductName, station, prep, cook, total);
        })];

        KitchenTimeRow Row(string label, IReadOnlyCollection<(string P, string S, double Prep, double Cook, double Total)> g)
        {
            // The clock can be run out of turn (ready ahead of sending, a preparing set
            // after the item was almost ready), so a span comes out negative: it counts
            // as zero in the statistics instead of dragging the averages down.
            List<double> totals = [.. g.Select(x => Math.Max(0, x.Total)).OrderBy(x => x)];
            // Nearest-rank percentile: index ceil(n * 0.9) - 1, kept within the list. With 10
            // totals that is index 8, the ninth smallest; with a single total it is that total.
            double p90 = totals.Count == 0 ? 0
                : totals[Math.Min(totals.Count - 1, (int)Math.Ceiling(totals.Count * 0.9) - 1)];
            return new(
                label, g.Count,
                Round(g.Average(x => Math.Max(0, x.Prep))),
                Round(g.Average(x => Math.Max(0, x.Cook))),
                Round(totals.Average()), Round(p90),
                Late: totals.Count(t => t >= business.KitchenLateMinutes));
        }

        var byProduct = ready.GroupBy(x => x.Product)
            .Select(g => Row(g.Key, [.. g]))
            .OrderByDescending(r => r.AvgTotal).ToList();
        var byStation = ready.GroupBy(x => x.Station)
            .Select(g => Row(g.Key, [.. g]))
            .OrderByDescending(r => r.AvgTotal).ToList();
        // An empty group can't go through Row because Average throws on an empty sequence. Grouped
        // rows are never empty, so only the total needs this zero row.
        var total = ready.Count == 0
            ? new KitchenTimeRow("Total", 0, 0, 0, 0, 0, 0)
            : Row("Total", ready);

        return new KitchenTimesDto(from, to, business.KitchenLateMinutes, byProduct, byStation, total);
    }

    private static double Round(double minutes) => Math.Round(minutes, 1);

    /// <summary>Profitability by product: amount and cost of what was sold and what
    /// margin it leaves. "Cost" is the cost at the moment of sale that the entry was
    /// charged with. It's written down on each <see cref="ProfitRow"/>: the total doesn't have
    /// to be the product of the cost per unit by the quantity when two sales had
    /// different purchase costs.</summary>
    public async Task<ProfitReportDto> ProfitAsync(
        Actor actor, DateOnly from, DateOnly to, CancellationToken ct = default, SalesScope? scope = null)
    {
        actor.Require("reports.view");

        SiteFilter site = await sites.ForSalesAsync(actor, scope, ct);
        List<Line> lines = await LinesAsync(site, from, to, ct, scope);
        Dictionary<Guid, string> categories = await CategoriesAsync(ct);

        List<ProfitRow> rows = [.. lines
            .GroupBy(l => l.ProductId)
            .Select(g => Profit(g.First().ProductId, g.First().Code, g.First().Name,
                Category(categories, g.First().CategoryId), g))
            .OrderByDescending(r => r.Profit)];

        // The total row is computed over every line, not by adding the rows, so its rounded cost
        // can differ from the sum of the rows' rounded costs. Guid.Empty and the empty code only
        // mark it as not being a product.
        return new ProfitReportDto(from, to, rows, Profit(Guid.Empty, "", "Total", null, lines));
    }

    private static ProfitRow Profit(Guid id, string code, string name, string? category, IEnumerable<Line> lines)
    {
        // A List passed in is used as is; a grouping is copied once so the three sums don't
        // enumerate it three times.
        IList<Line> ls = lines as IList<Line> ?? [.. lines];
        decimal revenue = ls.Sum(l => l.Sign * l.Base);
        // Cost is rounded once, after summing, so per-line rounding doesn't pile up. Margin is
        // profit over revenue; with zero revenue it is 0 instead of a division by zero. For
        // example, revenue 200 and cost 150 give profit 50 and margin 25.00.
        decimal cost = Math.Round(ls.Sum(l => l.Sign * l.UnitCost * l.Quantity), 2);
        decimal profit = revenue - cost;

        return new ProfitRow(id, code, name, category, ls.Sum(l => l.Sign * l.Quantity),
            revenue, cost, profit, revenue == 0 ? 0 : Math.Round(profit * 100 / revenue, 2));
    }

    /// <summary>Products with stock that have not sold in the last <paramref name="days"/> days
    /// (7 to 730). The money they hold is dead money: capital that cannot be spent on what
    /// does sell. Sorted so the worst case is read first: the largest amount held.</summary>
    public async Task<InventoryRotationDto> NoRotationAsync(Actor actor, int days, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        SiteFilter site = await sites.ForAsync(actor, ct);

        // Out-of-range requests are pulled in: 0 becomes 7, 1000 becomes 730.
        days = Math.Clamp(days, MinNoRotationDays, MaxNoRotationDays);
        // The window counts back from the current UTC instant, not from the business's local days
        // as the dated reports do.
        DateTime since = clock.UtcNow.AddDays(-days);

        // Only what is in stock, valued on the same moving-average cost the rest of the
        // counting uses.
        List<StockLevel> levels = await data.ListAsync(site.Of(data.Query<StockLevel>())
            .Where(s => s.Quantity > 0), ct);
        Dictionary<Guid, decimal> stock = levels.GroupBy(s => s.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Quantity));
        List<Guid> ids = [.. stock.Keys];

        // The products behind the stock; stock without a product is left out.
        Dictionary<Guid, Product> products = (await data.ListAsync(
            data.Query<Product>().Where(p => ids.Contains(p.Id)), ct))
            .ToDictionary(p => p.Id);

        // Whether it sold is read in the window, not across its whole history: a product that
        // stopped being sold is exactly what this report lists.
        HashSet<Guid> sold = [.. await data.ListAsync(
            site.Of(data.Query<StockMovement>())
                .Where(m => m.Type == MovementType.Sale && m.OccurredUtc >= since && ids.Contains(m.ProductId))
                .Select(m => m.ProductId).Distinct(), ct)];

        // Stale means in stock, with a product record, and with no sale inside the window.
        List<Guid> stale = [.. ids.Where(id => !sold.Contains(id) && products.ContainsKey(id))];

        // When it last sold, even past the window: how old its dead money actually is.
        Dictionary<Guid, DateTime?> last = (await data.ListAsync(
            site.Of(data.Query<StockMovement>())
                .Where(m => m.Type == MovementType.Sale && stale.Contains(m.ProductId))
                .GroupBy(m => m.ProductId)
                .Select(g => new { Id = g.Key, Last = g.Max(m => m.OccurredUtc) }), ct))
            .ToDictionary(x => x.Id, x => (DateTime?)x.Last);

        Dictionary<Guid, string> categories = await CategoriesAsync(ct);

        List<NoRotationRow> rows = [.. stale
            .Select(id =>
            {
                Product p = products[id];
                decimal qty = stock[id];
                return new NoRotationRow(id, p.Code, p.Name, Category(categories, p.CategoryId),
                    p.Unit, qty, p.Cost, Math.Round(qty * p.Cost, 2), last.GetValueOrDefault(id));
            }).OrderByDescending(r => r.Value)];

        return new InventoryRotationDto(days,
            InventoryValue: Math.Round(stock.Where(s => products.ContainsKey(s.Key)).Sum(s => s.Value * products[s.Key].Cost), 2),
            NoRotationValue: rows.Sum(r => r.Value), rows);
    }

    /// <summary>Liquors measured by volume (ml, cl, l, oz): what is left, in the unit and in
    /// bottles of the largest presentation, what left the bar by sale and waste in the
    /// period, and the opening balances of the period valued at the current cost.</summary>
    public async Task<LiquorReportDto> LiquorAsync(
        Actor actor, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        actor.Require("reports.view");

        SiteFilter site = await sites.ForAsync(actor, ct);
        var (start, end) = await RangeAsync(from, to, ct);

        // The set is copied to a list for the Contains inside the query.
        List<string> units = [.. LiquorUnits];
        List<Product> liquors = await data.ListAsync(data.Query<Product>()
            .Where(p => p.TrackStock && units.Contains(p.Unit))
            .OrderBy(p => p.Name), ct);
        List<Guid> ids = [.. liquors.Select(p => p.Id)];

        // Unlike the rotation report, levels aren't limited to positive quantities, so every level
        // nets into what remains.
        List<StockLevel> levels = await data.ListAsync(site.Of(data.Query<StockLevel>())
            .Where(s => ids.Contains(s.ProductId)), ct);
        Dictionary<Guid, decimal> stock = levels.GroupBy(s => s.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Quantity));

        List<StockMovement> moves = await data.ListAsync(site.Of(data.Query<StockMovement>())
            .Where(m => ids.Contains(m.ProductId) && m.OccurredUtc >= start && m.OccurredUtc < end
                        && (m.Type == MovementType.Sale || m.Type == MovementType.AdjustmentOut
                            || m.Type == MovementType.Initial)), ct);

        List<LiquorRow> rows = [.. liquors.Select(p =>
        {
            // Only presentations with a factor above 1 count as a bottle. With none, the bottle
            // columns are null. For example, 2250 remaining with a largest factor of 750 is 3.00
            // bottles.
            decimal? mlPerBottle = p.Presentations.Where(x => x.Factor > 1).Max(x => (decimal?)x.Factor);
            decimal remaining = stock.GetValueOrDefault(p.Id);
            List<StockMovement> item = [.. moves.Where(m => m.ProductId == p.Id)];

            // Sale and waste quantities are summed and negated together; opening balances are
            // summed apart without a sign change.
            decimal containers = -item.Where(m => m.Type != MovementType.Initial).Sum(m => m.Quantity);
            decimal opening = item.Where(m => m.Type == MovementType.Initial).Sum(m => m.Quantity);

            return new LiquorRow(p.Id, p.Code, p.Name, p.Unit, mlPerBottle,
                remaining, mlPerBottle is { } f ? Math.Round(remaining / f, 2) : null,
                containers, mlPerBottle is { } g ? Math.Round(containers / g, 2) : null,
                opening, Math.Round(opening * p.Cost, 2));
        })];

        return new LiquorReportDto(from, to, rows);
    }

    /// <summary>The dishes (products with a recipe) sold in the period: the cost their recipe gives
    /// today against the cost the sales recorded, each as a share of the net price.</summary>
    public async Task<DishCostReportDto> DishCostAsync(Actor actor, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        actor.Require("reports.view");

        SiteFilter site = await sites.ForSalesAsync(actor, null, ct);
        List<Line> lines = await LinesAsync(site, from, to, ct);
        Dictionary<Guid, decimal> taxes = await TaxesAsync(ct);
        Dictionary<Guid, Product> products = (await data.ListAsync(data.Query<Product>(), ct)).ToDictionary(p => p.Id);

        List<DishCostRow> rows = [.. lines
            .Where(l => products.GetValueOrDefault(l.ProductId)?.Kind == ProductKind.Kit)
            .GroupBy(l => l.ProductId)
            .Select(g =>
            {
                Product dish = products[g.Key];
                decimal net = NetPrice(dish, taxes);
                decimal theoretical = Recipes.TheoreticalCost(dish, products.GetValueOrDefault);
                decimal sold = g.Sum(l => l.Sign * l.Quantity);
                // The real unit cost is what the sold units carried, returns taking theirs back.
                decimal real = sold == 0 ? 0 : Math.Round(g.Sum(l => l.Sign * l.Quantity * l.UnitCost) / sold, 2);
                return new DishCostRow(dish.Id, dish.Code, dish.Name, net, theoretical, Percent(theoretical, net),
                    sold, real, Percent(real, net), real - theoretical);
            })
            .OrderByDescending(r => r.Variance)];

        return new DishCostReportDto(from, to, rows);
    }

    /// <summary>What one product's recipe costs at today's ingredient costs, ingredient by ingredient
    /// (preparations opened down to their ingredients).</summary>
    public async Task<RecipeCostDto> RecipeCostAsync(Actor actor, Guid productId, CancellationToken ct = default)
    {
        actor.Require("reports.view");

        Dictionary<Guid, Product> products = (await data.ListAsync(data.Query<Product>(), ct)).ToDictionary(p => p.Id);
        Product product = products.GetValueOrDefault(productId)
            ?? throw AppException.NotFound("product.not_found", "El producto no existe.");
        Dictionary<Guid, decimal> taxes = await TaxesAsync(ct);

        decimal net = NetPrice(product, taxes);
        decimal theoretical = Recipes.TheoreticalCost(product, products.GetValueOrDefault);
        List<RecipeLineDto> lines = [.. Recipes.Explode(product, products.GetValueOrDefault)
            .Select(x => (Part: products[x.Key], Quantity: x.Value))
            .Select(x => new RecipeLineDto(x.Part.Id, x.Part.Code, x.Part.Name, x.Part.Unit, x.Quantity, x.Part.Cost,
                Math.Round(x.Quantity * x.Part.Cost, 2)))
            .OrderByDescending(l => l.Cost)];

        return new RecipeCostDto(product.Id, product.Name, product.RecipeYield, product.Price, net, theoretical,
            Percent(theoretical, net), lines);
    }

    /// <summary>The UTC range that covers the requested days in the business's time zone:
    /// a day is the owner's day, even if in UTC it has already turned.</summary>
    private async Task<(DateTime From, DateTime To)> RangeAsync(
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        // A reversed range is swapped rather than coming back empty.
        if (to < from)
            (from, to) = (to, from);

        BusinessProfile business = await reference.BusinessAsync(ct);
        DateTime start = clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), business.TimeZoneId);
        // The end is exclusive: local midnight starting the day after `to`, so the whole last day
        // is in. A single day, from equal to to, runs from its midnight to the next.
        DateTime end = clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), business.TimeZoneId);
        return (start, end);
    }

    /// <summary>Sold lines in the period, within the site and the optional register, seller
    /// and branch.</summary>
    private async Task<List<Line>> LinesAsync(
        SiteFilter site, DateOnly from, DateOnly to, CancellationToken ct, SalesScope? scope = null)
    {
        var (start, end) = await RangeAsync(from, to, ct);

        IQueryable<Sale> query = data.ReadOnly<Sale>()
            .Where(s => s.IssuedUtc >= start && s.IssuedUtc < end);
        if (scope?.RegisterId is { } register)
            query = query.Where(s => s.RegisterId == register);
        if (scope?.SellerId is { } seller)
            query = query.Where(s => s.SellerId == seller);
        if (scope?.BranchId is { } branch)
            query = query.Where(s => s.BranchId == branch);

        // A return shows through the lines it gave back: the sign is what takes
        // them away from what was sold.
        var lines = await data.ListAsync(site.Of(query)
            .SelectMany(s => s.Lines.Select(l => new
            {
                s.Id, s.Kind, s.IssuedUtc, l.LineNo, l.ProductId, l.ProductCode, l.ProductName,
                l.CategoryId, l.Quantity, l.Factor, l.Base, l.Total, l.UnitCost
            }))
            .OrderBy(x => x.Id).ThenBy(x => x.LineNo), ct);

        // Quantity is turned into base units by the presentation factor and the unit cost is
        // divided by it, so UnitCost * Quantity is still the line's cost. For example, 2 boxes of
        // factor 12 at 60 each become 24 units at 5 each, 120 either way. Only SaleKind.Sale
        // counts as +1; every other kind subtracts.
        return [.. lines.Select(x => new Line(x.Id, x.Kind == SaleKind.Sale ? 1 : -1, x.IssuedUtc,
            x.ProductId, x.ProductCode, x.ProductName, x.CategoryId,
            Quantity: x.Quantity * x.Factor, x.Base, x.Total,
            UnitCost: x.Factor == 1 ? x.UnitCost : x.UnitCost / x.Factor))];
    }

    private async Task<Dictionary<Guid, string>> CategoriesAsync(CancellationToken ct) =>
        (await data.ListAsync(data.Query<Category>(), ct)).ToDictionary(c => c.Id, c => c.Name);

    private static string? Category(IReadOnlyDictionary<Guid, string> categories, Guid? id) =>
        id is { } value ? categories.GetValueOrDefault(value) : null;

    /// <summary>The price without its tax rate.</summary>
    private static decimal NetPrice(Product product, IReadOnlyDictionary<Guid, decimal> taxes) =>
        Math.Round(product.Price / (1 + taxes.GetValueOrDefault(product.TaxRateId) / 100), 2);

    private async Task<Dictionary<Guid, decimal>> TaxesAsync(CancellationToken ct) =>
        (await data.ListAsync(data.Query<TaxRate>(), ct)).ToDictionary(t => t.Id, t => t.Percent);

    /// <summary>The cost as a percentage of the net price; zero when there is no price.</summary>
    private static decimal Percent(decimal cost, decimal net) =>
        net <= 0 ? 0 : Math.Round(cost * 100 / net, 2);

    /// <summary>
    /// Quantity is in base units and UnitCost is per base unit; Sign is +1 for a sale and -1
    /// otherwise.
    /// </summary>
    private sealed record Line(Guid SaleId, int Sign, DateTime IssuedUtc, Guid ProductId, string Code, string Name,
        Guid? CategoryId, decimal Quantity, decimal Base, decimal Total, decimal UnitCost);
}
