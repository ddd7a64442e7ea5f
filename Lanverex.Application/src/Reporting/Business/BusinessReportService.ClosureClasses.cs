/*
 * Small state holders for the report service, each with predicates, lookups and projections over
 * products, lots, purchase returns, purchases, account documents and sales. A caller fills a
 * holder's public fields first, since the `null!` defaults mean a `Ctx` or service must be
 * assigned before any method that reads it runs. The methods then serve as filters, keys and
 * projections in query pipelines. Dictionary indexers here throw when a key is absent, while
 * `GetValueOrDefault` lookups fall back to null, zero or a placeholder.
 */
using Lanverex.Application.Accounting;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    private sealed partial class LowStockScope
    {
        /// <summary>
        /// Pairs the product with its effective minimum and maximum, passing the product's policy
        /// or the default when `policies` has no entry for its id.
        /// </summary>
        internal (Product, (decimal?, decimal?)) WithLimits(Product p)
            => (p, StockPolicy.Effective(p, policies.GetValueOrDefault(p.Id)));

        /// <summary>
        /// Reads the first limit from the tuple stored under the product id; the indexer throws if
        /// `limits` holds no entry for the product.
        /// </summary>
        internal decimal? Minimum(Product p) => limits[p.Id].Item2.Item1;

        internal decimal? Maximum(Product p) => limits[p.Id].Item2.Item2;

        internal bool IsCatalogued(StockLevel l) => products.ContainsKey(l.ProductId);

        /// <summary>
        /// A product missing from `stock` counts as zero on hand; the null-forgiving `.Value`
        /// throws if the product has no minimum, so this only suits products known to have one.
        /// </summary>
        internal bool IsLow(Product p) => stock.GetValueOrDefault(p.Id) <= Minimum(p)!.Value;

        internal bool IsLowLine(PurchaseEntryLine l) => lowIds.Contains(l.ProductId);

        /// <summary>
        /// Stock minus minimum, so 3 on hand against a minimum of 5 gives -2, and a product absent
        /// from `stock` gives minus its minimum.
        /// </summary>
        internal decimal Margin(Product p) => stock.GetValueOrDefault(p.Id) - Minimum(p)!.Value;

        /// <summary>
        /// Zero or negative stock counts as out, and so does a product with no `stock` entry.
        /// </summary>
        internal bool IsOut(Product p) => stock.GetValueOrDefault(p.Id) <= 0m;
    }

    private sealed class ExpiryScope
    {
        public DateOnly limit;

        public List<Guid> lotIds = [];

        public Guid w;

        public Dictionary<Guid, Lot> lots = [];

        public Dictionary<Guid, Product> products = [];

        public int days;

        public Ctx c = null!;

        internal Guid ProductOf(LotStock s) => lots[s.LotId].ProductId;

        /// <summary>
        /// Goes through `lots` first, so a stock row whose lot is unknown throws rather than
        /// returning false.
        /// </summary>
        internal bool IsCatalogued(LotStock s) => products.ContainsKey(lots[s.LotId].ProductId);

        internal (LotStock, Lot, Product) Resolve(LotStock s)
            => (s, lots[s.LotId], products[lots[s.LotId].ProductId]);

        /// <summary>With a horizon every lot is kept; without one only lots already expired.</summary>
        internal bool IsDue((LotStock, Lot, Product) r) => days > 0 || r.Item2.ExpiresOn < c.Today;

        /// <summary>
        /// Strictly before today, so a lot expiring today is not yet expired.
        /// </summary>
        internal bool IsExpired((LotStock, Lot, Product) r) => r.Item2.ExpiresOn < c.Today;
    }

    private sealed class ReturnScope
    {
        public Ctx c = null!;

        public Guid w;

        public Guid s;

        public List<Guid> ids = [];

        public HashSet<Guid> pos = [];

        public bool e;

        /// <summary>
        /// The comparison with `e` flips the filter: with `e` false it keeps returns whose purchase
        /// entry is in `pos`; with `e` true it keeps the rest, including returns with no purchase
        /// entry at all.
        /// </summary>
        internal bool Keeps(PurchaseReturn r)
            => (r.PurchaseEntryId is { } id && pos.Contains(id)) != e;
    }

    private sealed class PurchaseBuckets
    {
        public BusinessReportService service = null!;

        public Ctx c = null!;

        public bool byMonth;

        /// <summary>
        /// Converts to local time before formatting, so the key follows the local day; keys such as
        /// year-month or year-month-day sort in date order as plain strings.
        /// </summary>
        internal string Bucket(DateTime utc)
            => service.Local(utc, c).ToString(byMonth ? "yyyy-MM" : "yyyy-MM-dd");

        internal string BucketOf(PurchaseEntry p) => Bucket(p.OccurredUtc);

        internal string BucketOf(PurchaseReturn r) => Bucket(r.OccurredUtc);
    }

    private sealed class CategoryPurchases
    {
        public Dictionary<Guid, Product> products = [];

        public Guid cat;

        public Dictionary<Guid, (decimal, decimal)> returned = [];

        /// <summary>
        /// A line whose product is missing from `products` yields null, which never equals `cat`,
        /// so unknown products are left out.
        /// </summary>
        internal bool InCategory((PurchaseEntry, PurchaseEntryLine) x)
            => products.GetValueOrDefault(x.Item2.ProductId)?.CategoryId == cat;

        internal bool InCategory(KeyValuePair<Guid, (decimal, decimal)> x)
            => products.GetValueOrDefault(x.Key)?.CategoryId == cat;

        internal (PurchaseEntryLine, string, decimal, decimal, decimal, decimal, decimal) Summarize(
            IGrouping<Guid, (PurchaseEntry, PurchaseEntryLine)> g)
        {
            // The newest entry supplies the line, supplier and unit cost; `OrderByDescending` is
            // stable, so when timestamps tie the earliest entry in group order wins.
            var latest = g.OrderByDescending(x => x.Item1.OccurredUtc).First();
            var quantity = g.Sum(x => x.Item2.Quantity);
            var value = g.Sum(x => LineBase(x.Item2));
            // A product with no returns gets the default pair, so both returned amounts read as
            // zero.
            var back = returned.GetValueOrDefault(g.Key);
            return (latest.Item2, latest.Item1.SupplierName, quantity, value, UnitCost(latest.Item2), back.Item1, back.Item2);
        }
    }

    private sealed class MovementDocs
    {
        public DateTime end;

        public BusinessReportService service = null!;

        public Ctx c = null!;

        /// <summary>
        /// A null document number becomes an empty string, and the integer type is cast to
        /// `MovementType` for its display name; no party is set.
        /// </summary>
        internal DocValue ToDoc(StockDoc<Guid, string, DateTime, int, decimal, decimal> m)
            => new(m.Key, m.Number ?? "", MovementName((MovementType)m.Type), service.LocalDay(m.When, c), null, m.ToCutoff, m.All);
    }

    private sealed class ReceivableDocs
    {
        public DateTime end;

        public BusinessReportService service = null!;

        public Ctx c = null!;

        public HashSet<string> missing = [];

        public List<Guid> keys = [];

        public Dictionary<string, string> owners = [];

        internal DocValue ToDoc(AccountDoc<Guid, string, DateTime, int, decimal, decimal> e)
        {
            // Kinds 1 to 4 have their own labels; every other value, including 0, falls to the
            // last label.
            var type = e.Kind switch
            {
                1 => "Venta a crédito o deuda",
                2 => "Abono",
                3 => "Devolución",
                4 => "Deuda anulada",
                _ => "Abono anulado"
            };
            return new DocValue(e.Key, e.Number ?? "", type, service.LocalDay(e.When, c), null, e.ToCutoff, e.All);
        }

        /// <summary>
        /// Matches by document number only, so two documents sharing a number are both reported as
        /// missing.
        /// </summary>
        internal bool IsMissing(DocValue o) => missing.Contains(o.Number);

        /// <summary>
        /// A party already set is kept; otherwise the owner is looked up by document and stays null
        /// when `owners` has none.
        /// </summary>
        internal Difference WithOwner(Difference d)
            => d.Party != null ? d : d with { Party = owners.GetValueOrDefault(d.Document) };
    }

    private sealed class PayableDocs
    {
        public DateTime end;

        public BusinessReportService service = null!;

        public Ctx c = null!;

        public HashSet<string> missing = [];

        public List<Guid> keys = [];

        public Dictionary<string, string> owners = [];

        internal DocValue ToDoc(AccountDoc<Guid, string, DateTime, int, decimal, decimal> e)
        {
            var type = e.Kind switch
            {
                1 => "Compra a crédito o deuda",
                2 => "Pago",
                3 => "Devolución o nota crédito",
                4 => "Corrección o anulación",
                _ => "Pago anulado"
            };
            return new DocValue(e.Key, e.Number ?? "", type, service.LocalDay(e.When, c), null, e.ToCutoff, e.All);
        }

        internal bool IsMissing(DocValue o) => missing.Contains(o.Number);

        internal Difference WithOwner(Difference d)
            => d.Party != null ? d : d with { Party = owners.GetValueOrDefault(d.Document) };
    }

    private sealed class LedgerDocs
    {
        public DateOnly cutoff;

        public decimal sign;

        /// <summary>
        /// Both amounts are multiplied by `sign`, so with a sign of -1 a balance of 250 is shown as
        /// -250.
        /// </summary>
        internal DocValue ToDoc(LedgerDoc<Guid, int, string, DateOnly, string, decimal, decimal> r)
            => new(r.Key, r.Voucher ?? "", ChartOfAccountsService.SourceName((LedgerSource)r.Source), r.Date, r.Party,
                sign * r.ToCutoff, sign * r.All);
    }

    private sealed class SalesBuckets
    {
        public BusinessReportService service = null!;

        public Ctx c = null!;

        public string grouping = "";

        public Dictionary<Guid, string> branches = [];

        /// <summary>
        /// Returns a sort key and a display label; any unrecognised `grouping`, including the empty
        /// default, groups by day.
        /// </summary>
        internal (string, string) Bucket(Sale s)
        {
            var local = service.Local(s.IssuedUtc, c);
            switch (grouping)
            {
                case "month":
                    return (local.ToString("yyyy-MM"), Capital(local.ToString("MMMM yyyy", Culture)));
                case "hour":
                    // Hour 9 gives key "09" and label "09:00 – 09:59".
                    return (local.Hour.ToString("00"), $"{local.Hour:00}:00 – {local.Hour:00}:59");
                case "weekday":
                    // Shifting by 6 modulo 7 makes Monday 0 and Sunday 6 (Sunday's 0 becomes 6,
                    // Monday's 1 becomes 0), so weeks sort from Monday.
                    return ((((int)local.DayOfWeek + 6) % 7).ToString(), Capital(Culture.DateTimeFormat.GetDayName(local.DayOfWeek)));
                case "branch":
                    // The branch name is both key and label, so branches with the same name merge,
                    // and sales from unknown branches gather under "Sin sede".
                    return (branches.GetValueOrDefault(s.BranchId, "Sin sede"), branches.GetValueOrDefault(s.BranchId, "Sin sede"));
                default:
                    return (local.ToString("yyyy-MM-dd"), local.ToString("ddd d MMM yyyy", Culture));
            }
        }
    }

    private sealed class ProductSales
    {
        public Guid cat;

        public Dictionary<Guid, Product> products = [];

        public Guid br;

        /// <summary>
        /// Category comes from the sale line itself, while the brand check below goes through the
        /// catalog, where an unknown product never matches.
        /// </summary>
        internal bool InCategory((Sale, SaleLine) x) => x.Item2.CategoryId == cat;

        internal bool InBrand((Sale, SaleLine) x)
            => products.GetValueOrDefault(x.Item2.ProductId)?.BrandId == br;

        internal (SaleLine, Product?, decimal, decimal, decimal, decimal, decimal, (decimal, decimal)) Summarize(
            IGrouping<Guid, (Sale, SaleLine)> g)
        {
            // The first line of the group stands in for the product's descriptive fields; every
            // amount is summed with the sale's `Sign` applied.
            var line = g.First().Item2;
            var net = g.Sum(x => Net(x.Item1, x.Item2));
            var cost = g.Sum(x => Cost(x.Item1, x.Item2));
            return (line, products.GetValueOrDefault(line.ProductId),
                g.Sum(x => (decimal)x.Item1.Sign * x.Item2.BaseQuantity),
                g.Sum(x => (decimal)x.Item1.Sign * x.Item2.Gross),
                g.Sum(x => (decimal)x.Item1.Sign * x.Item2.Discount),
                net,
                g.Sum(x => (decimal)x.Item1.Sign * x.Item2.Tax),
                (g.Sum(x => (decimal)x.Item1.Sign * x.Item2.Total), cost));
        }
    }

    private sealed class SellerSummary
    {
        public List<Guid> ids = [];

        public Dictionary<Guid, SellerRef<Guid, string, string>> codes = [];

        internal (string, string, int, int, decimal, decimal, decimal, (decimal, bool)) Summarize(IGrouping<Guid?, Sale> g)
        {
            var sales = g.Count(s => s.Kind == SaleKind.Sale);
            // Margin is signed net sales minus the cost of every line across the seller's sales
            // and returns.
            var margin = g.Sum(s => Net(s)) - g.SelectMany(s => s.Lines.Select(l => Cost(s, l))).Sum();
            var seller = g.Key is { } id ? codes.GetValueOrDefault(id) : null;
            // A known seller id prefers the catalogued name, then the name on the newest sale,
            // then empty; the group with no seller is labelled "Sin vendedor".
            var name = g.Key.HasValue
                ? seller?.Name ?? g.OrderByDescending(s => s.IssuedUtc).First().SellerName ?? ""
                : "Sin vendedor";
            // The return total is summed unsigned, while the average ticket covers only sales (two
            // sales of 100 and 50 give 75) and is zero when there are none.
            return (name, seller?.Code ?? "", sales,
                g.Count(s => s.Kind == SaleKind.Return),
                g.Where(s => s.Kind == SaleKind.Return).Sum(s => s.Total),
                g.Sum(s => (decimal)s.Sign * s.Total),
                sales != 0 ? g.Where(s => s.Kind == SaleKind.Sale).Sum(s => s.Total) / sales : 0m,
                (margin, !g.Key.HasValue));
        }
    }

    /// <summary>
    /// Holds an inclusive-looking pair of dates, both of which start at the `DateOnly` default
    /// until assigned.
    /// </summary>
    private sealed class Period
    {
        public DateOnly from;

        public DateOnly to;

        public Period()
        {
        }
    }
}
