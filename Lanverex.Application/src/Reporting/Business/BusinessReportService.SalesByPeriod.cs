/*
 * Builds the sales report table, with one row per day, month, hour, weekday or branch, then a
 * totals row and four KPIs. PeriodKey maps each sale to a sortable key and a display label. For
 * day and month grouping, empty periods between From and To are filled in. Rows come out in
 * ordinal key order, so every key format must sort correctly as text.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Business;

// Projections for the business reports.
public sealed partial class BusinessReportService
{
    private async Task<ReportTable> BuildSalesReportAsync(Ctx c, ReportDefinition def, CancellationToken ct)
    {
        var sales = await SalesAsync(c, ct);
        // Any value other than month, hour, weekday or branch groups by day, both in the column
        // header and in PeriodKey.
        var grouping = c.Q.Grouping ?? "day";
        // Branch names are loaded only for branch grouping; otherwise the empty dictionary is
        // never read.
        var branches = grouping == "branch"
            ? (await data.ListAsync(data.Query<Branch>(), ct)).ToDictionary(b => b.Id, b => b.Name)
            : new Dictionary<Guid, string>();

        var table = new ReportTable(def.Key, def.Title)
            .Text(grouping == "month" ? "Mes" : grouping == "hour" ? "Hora" :
                  grouping == "weekday" ? "Día de la semana" : grouping == "branch" ? "Sede" : "Día")
            .Number("Ventas").Number("Devoluciones")
            .Money("Bruto").Money("Descuentos").Money("Base").Money("Impuestos").Money("Total")
            .Money("Ticket promedio");

        // The key sorts in time order and the label is what the row shows.
        (string, string) PeriodKey(Sale s)
        {
            var local = Local(s.IssuedUtc, c);
            switch (grouping)
            {
                case "month":
                    return (local.ToString("yyyy-MM"), Capital(local.ToString("MMMM yyyy", Culture)));
                case "hour":
                    // Two-digit keys make "09" sort before "10".
                    return (local.Hour.ToString("00"), $"{local.Hour:00}:00 – {local.Hour:00}:59");
                case "weekday":
                    // Monday first: Monday (1) becomes 0 and Sunday (0) becomes 6.
                    return ((((int)local.DayOfWeek + 6) % 7).ToString(), Capital(Culture.DateTimeFormat.GetDayName(local.DayOfWeek)));
                case "branch":
                    // Sales with an unknown branch fall under "Sin sede".
                    return (branches.GetValueOrDefault(s.BranchId, "Sin sede"), branches.GetValueOrDefault(s.BranchId, "Sin sede"));
                default:
                    return (local.ToString("yyyy-MM-dd"), local.ToString("ddd d MMM yyyy", Culture));
            }
        }

        var groups = sales.GroupBy(PeriodKey)
            .ToDictionary(g => g.Key.Item1, g => (label: g.Key.Item2, list: g.ToList()));

        // Empty rows keep the timeline continuous.
        if (grouping is "day" or "month")
        {
            // Filled keys must match PeriodKey's formats exactly, or a period would appear twice.
            // Month steps snap to day 1, so a From on the 31st still reaches every later month.
            for (var d = c.From; d <= c.To;)
            {
                var dt = d.ToDateTime(TimeOnly.MinValue);
                var key = grouping == "month" ? dt.ToString("yyyy-MM") : dt.ToString("yyyy-MM-dd");
                if (!groups.ContainsKey(key))
                    groups[key] = (grouping == "month"
                        ? Capital(dt.ToString("MMMM yyyy", Culture)) : dt.ToString("ddd d MMM yyyy", Culture), []);
                d = grouping == "month" ? new DateOnly(d.Year, d.Month, 1).AddMonths(1) : d.AddDays(1);
            }
        }

        foreach (var (periodKey, (period, list)) in groups.OrderBy(g => g.Key, StringComparer.Ordinal))
            table.Row([period, .. PeriodCells(list)]);
        // Totals are computed over all sales, not summed from the rows.
        table.Totals(["Total", .. PeriodCells(sales)]);

        // Each total is weighted by its Sign.
        var net = sales.Sum(s => s.Sign * s.Total);
        var documents = sales.Count(s => s.Kind == SaleKind.Sale);
        table.Kpi("Venta neta", net, ExportColumnKind.Money, "success");
        table.Kpi("Ventas", documents, ExportColumnKind.Number);
        // Only sales of kind Sale count here, and zero documents yields 0 instead of dividing by
        // zero.
        table.Kpi("Ticket promedio", documents == 0 ? 0
            : sales.Where(s => s.Kind == SaleKind.Sale).Sum(s => s.Total) / documents, ExportColumnKind.Money);
        table.Kpi("Devoluciones", sales.Where(s => s.Kind == SaleKind.Return).Sum(s => s.Total),
            ExportColumnKind.Money, "danger");
        return table;
    }
}
