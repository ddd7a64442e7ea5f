using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Business;

/// <summary>
/// Analítica comercial del mostrador: ventas, cobro y abastecimiento de un periodo, con la
/// misma curva del periodo anterior por detrás para el contraste periodo a periodo.
///
/// El periodo se acota con <c>start/endExclusive</c>, y agrupar "por día" le pertenece a la zona
/// horaria del negocio (<c>TimeZoneId</c>), no a DateTime.Now ni a la zona del servidor. El periodo
/// anterior tiene la misma cantidad de días, o de meses cuando se agrupa por mes.
/// </summary>
public sealed partial class BusinessAnalysisService(
    IDataStore data, IClock clock, ReferenceData reference, SiteScope sites)
{
    /// <summary>Periodo actual y anterior, ya resueltos en la zona horaria del negocio.</summary>
    private sealed record Period(
        string Tz,
        DateOnly From,
        DateOnly To,
        DateOnly PrevFrom,
        DateOnly PrevTo,
        bool ByMonth,
        DateTime PrevStartUtc,
        DateTime StartUtc,
        DateTime EndUtc,
        DateOnly Today)
    {
        /// <summary>
        /// Both counts are inclusive. Mar 1–Mar 7 is 7 daily buckets, and Jan 15–Mar 10 is 3
        /// monthly buckets.
        /// </summary>
        public int Buckets => ByMonth
            ? Month(To) - Month(From) + 1
            : To.DayNumber - From.DayNumber + 1;
        private static int Month(DateOnly d) => d.Year * 12 + d.Month;

        /// <summary>Índice del bucket de un día local dentro del periodo actual o el anterior.</summary>
        public int Index(DateOnly day, bool previous)
        {
            var from = previous ? PrevFrom : From;
            var end = previous ? PrevTo : To;
            if (day < from || day > end) return -1;
            return ByMonth ? Month(day) - Month(from) : day.DayNumber - from.DayNumber;
        }

        public string Label(int i) => ByMonth
            ? From.AddMonths(i).ToString("MMM yy", Culture)
            : From.AddDays(i).ToString(Buckets <= 7 ? "ddd d" : "d MMM", Culture);

        public string Detail(int i) => ByMonth
            ? From.AddMonths(i).ToString("MMMM yyyy", Culture) + " frente a "
                + PrevFrom.AddMonths(i).ToString("MMMM yyyy", Culture)
            : From.AddDays(i).ToString("dddd d MMM", Culture) + " frente a "
                + PrevFrom.AddDays(i).ToString("dddd d MMM", Culture);
    }

    /// <summary>
    /// Fuente agregable común de ventas, reducida a una misma forma con su signo: una venta suma
    /// (+1) y cualquier otro tipo de comprobante resta (-1). Así el reporte las suma y las resta
    /// con un único criterio.
    /// </summary>
    private sealed partial record Slot(
        SaleKind Kind,
        DateTime When,
        int Count,
        decimal Total,
        decimal Base,
        decimal Liquor,
        decimal Tax)
    {
        /// <summary>
        /// Every non-Sale kind subtracts, Credit included.
        /// </summary>
        public int Sign => Kind == SaleKind.Sale ? +1 : -1;
    }

    private const int Top = 10;
    private IDataStore data = data;
    private IClock clock = clock;
    private ReferenceData reference = reference;
    private SiteScope scope = sites;

    private static System.Globalization.CultureInfo Culture => CountryFormat.Culture;

    /// <summary>
    /// El periodo y su periodo anterior, ya resueltos en la zona del negocio y acotados a días
    /// enteros. Un rango de más de dos meses agrupa y compara por mes completo, para que la curva
    /// no quede hecha de medias semanas.
    /// </summary>
    private async Task<Period> PeriodAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // A reversed range is swapped rather than rejected.
        if (to < from) (from, to) = (to, from);
        // This limits the span (To minus From), not the inclusive day count.
        if (to.DayNumber - from.DayNumber > 3700)
            throw new AppException(AppErrorKind.Validation, "report.range",
                "El periodo no puede pasar de diez años.");

        var tz = (await reference.BusinessAsync(ct)).TimeZoneId;
        // "Today" is taken in the business zone, so near midnight it can differ from the server's
        // date.
        var today = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, tz));
        // The count is inclusive, so a 62-day range stays daily and 63 days switches to monthly.
        var byMonth = to.DayNumber - from.DayNumber + 1 > 62;

        DateOnly prevFrom, prevTo;
        if (byMonth)
        {
            // Meses completos: del mes de origen hacia atrás el mismo número de meses.
            var months = to.Year * 12 + to.Month - (from.Year * 12 + from.Month) + 1;
            // AddMonths clamps to the month's last day, so a May 31 start going back three months
            // gives Feb 28 or Feb 29.
            prevFrom = from.AddMonths(-months);
            // In both modes the previous period ends the day before From, so the two ranges never
            // overlap and a slip lands in at most one of them.
            prevTo = from.AddDays(-1);
        }
        else
        {
            var days = to.DayNumber - from.DayNumber + 1;
            prevFrom = from.AddDays(-days);
            prevTo = from.AddDays(-1);
        }
        return new Period(tz, from, to, prevFrom, prevTo, byMonth,
            Utc(prevFrom, tz), Utc(from, tz), Utc(to.AddDays(1), tz), today);
    }

    private DateTime Utc(DateOnly day, string tz) => clock.LocalToUtc(day.ToDateTime(TimeOnly.MinValue), tz);
    private DateOnly Day(DateTime utc, string tz) => DateOnly.FromDateTime(clock.ToLocal(utc, tz));

    /// <summary>
    /// Un solo barrido: cada comprobante cae al bucket de su día local, del periodo actual o del
    /// anterior. Los días sin movimiento quedan en cero y no desaparecen del gráfico.
    /// </summary>
    private List<TrendPoint> Trend<T>(Period p, IEnumerable<T> items, Func<T, DateTime> when,
        Func<T, decimal> value, string unit = "")
    {
        var current = new decimal[p.Buckets];
        var previous = new decimal[p.Buckets];
        foreach (var it in items)
        {
            var d = Day(when(it), p.Tz);
            var i = p.Index(d, false);
            if (i >= 0) current[i] += value(it);
            var j = p.Index(d, true);
            // In monthly mode the previous period can span one more calendar month than the
            // current one. For example, a current period of Jan 31–Apr 5 gives a previous period
            // of Sep 30–Jan 30, which is five months against four. This bound drops that extra
            // month's days rather than overrunning the array.
            if (j >= 0 && j < p.Buckets) previous[j] += value(it);
        }
        return Enumerable.Range(0, p.Buckets)
            .Select(i => new TrendPoint(p.Label(i), Math.Round(current[i], 2),
                Math.Round(previous[i], 2), p.Detail(i))).ToList();
    }

    /// <summary>
    /// Top <see cref="Top"/> con los demás agrupados en "Otros", sobre un total neto por grupo.
    /// Los grupos cuyo neto es cero quedan fuera, y el porcentaje se calcula sobre la suma de
    /// todos los grupos del ranking.
    /// </summary>
    private static List<RankItem> Rank<T>(IEnumerable<IGrouping<string?, T>> groups,
        Func<T, decimal> value, Func<IGrouping<string?, T>, string?> detail, int top = Top)
    {
        var rows = groups
            .Select(g => (G: g, Total: g.Sum(value)))
            .Where(x => x.Total != 0)
            .OrderByDescending(x => x.Total)
            .ToList();
        // Nets can be negative, so shares can exceed 100 or go below 0. For example, groups of 300
        // and -100 total 200, giving 150% and -50%. A zero total yields 0% instead of a division
        // by zero.
        var total = rows.Sum(x => x.Total);
        var items = rows.Take(top).Select(x => new RankItem(x.G.Key,
            Math.Round(x.Total, 2), total == 0 ? 0 : Math.Round(x.Total * 100 / total, 1),
            detail(x.G))).ToList();
        if (rows.Count > top)
        {
            var rest = rows.Skip(top).Sum(x => x.Total);
            // The number shown is how many groups were folded into this row.
            items.Add(new RankItem($"Otros ({rows.Count - top})", Math.Round(rest, 2),
                total == 0 ? 0 : Math.Round(rest * 100 / total, 1), null));
        }
        return items;
    }

    /// <summary>
    /// Up to two decimals with trailing zeros dropped and culture separators, so 1234.50 becomes
    /// "1,234.5" in invariant-style formatting.
    /// </summary>
    private static string Qty(decimal q) => q.ToString("#,0.##", Culture);
    /// <summary>
    /// The singular is used only for exactly 1, so 0 and 1.5 take the plural.
    /// </summary>
    private static string Count(decimal n, string one, string many) => Qty(n) + " " + (n == 1 ? one : many);

    private static string MethodName(PaymentMethod m) => m switch
    {
        PaymentMethod.Cash => "Efectivo",
        PaymentMethod.Card => "Tarjeta",
        PaymentMethod.Transfer => "Transferencia",
        PaymentMethod.GiftCard => "Tarjeta regalo",
        PaymentMethod.Voucher => "Bono",
        PaymentMethod.Credit => "Crédito",
        PaymentMethod.StoreCredit => "Saldo a favor",
        PaymentMethod.Advance => "Anticipo",
        _ => "Otro",
    };

    /// <summary>Lo que cada slot aporta a un total con signo.</summary>
    private static decimal Net(IEnumerable<Slot> s) => s.Sum(x => x.Sign * x.Total);
    private static decimal NetNoTax(IEnumerable<Slot> s) => s.Sum(x => x.Sign * (x.Base + x.Liquor));
    private static int SaleCount(IEnumerable<Slot> s) => s.Where(x => x.Kind == SaleKind.Sale).Sum(x => x.Count);

    /// <summary>
    /// Ticket promedio: el total de las ventas entre la cantidad de ventas, redondeado a entero.
    /// Cero, no una división por cero, cuando no hubo ninguna venta en el periodo.
    /// </summary>
    private static decimal Ticket(IReadOnlyCollection<Slot> s)
        => SaleCount(s) == 0 ? 0
            : Math.Round(s.Where(x => x.Kind == SaleKind.Sale).Sum(x => x.Total) / SaleCount(s), 0);
    /// <summary>
    /// Credit totals are summed here without the sign.
    /// </summary>
    private static decimal NetCredit(IEnumerable<Slot> s) => s.Where(x => x.Kind == SaleKind.Return).Sum(x => x.Total);
    private static decimal Tax(IEnumerable<Slot> s) => s.Sum(x => x.Sign * (x.Tax + x.Liquor));

    /// <summary>Total devuelto al proveedor, retenciones incluidas.</summary>
    internal static decimal Returned(IEnumerable<PurchaseReturn> returned)
        => returned.Sum(x => x.Total + x.RetentionTotal);

    /// <summary>
    /// IVA de compras neto del período: el IVA de las compras menos el de las devoluciones, sin
    /// contar las marcadas <c>VatAsCost</c>.
    /// </summary>
    internal static decimal NetTax(IEnumerable<PurchaseEntry> bought, IEnumerable<PurchaseReturn> returned)
        => bought.Where(x => !x.VatAsCost).Sum(x => x.TaxTotal)
         - returned.Where(x => !x.VatAsCost).Sum(x => x.TaxTotal);
}
