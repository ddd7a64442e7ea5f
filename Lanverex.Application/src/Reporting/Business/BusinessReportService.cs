using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Customers;
using System.Threading;
using Lanverex.Domain.Inventory;
namespace Lanverex.Application.Reporting.Business;



/// <summary>
/// Los reportes de negocio del sistema: 32 informes que todo dueño y todo
/// contador esperan y no encuentran, leídos de lo que ya vive en la base de
/// datos con las mismas fórmulas de la app -nada de cifras manuales-.
///
/// El saldo de una cuenta sale del ledger, con signo: débito positivo,
/// crédito negativo.
/// </summary>
public sealed partial class BusinessReportService
{
    private readonly IDataStore data;

    private readonly IClock clock;

    private readonly ReferenceData reference;

    private readonly SiteScope sites;

    /// <summary>Tope de las filas del crudo de una conciliación.</summary>
    private const int MaxReconciliationRows = 2000;

    /// <summary>
    /// Las líneas cuya cuenta empieza por el prefijo: un prefijo de solo
    /// dígitos se compara sobre SqlText.Binary de la cuenta.
    /// </summary>
    private static IQueryable<JournalLine> AccountStartsWith(IQueryable<JournalLine> lines, string prefix) =>
        SqlText.IsDigits(prefix)
            ? lines.Where(l => SqlText.Binary(l.Account).StartsWith(prefix))
            : lines.Where(l => l.Account.StartsWith(prefix));

    private IQueryable<JournalLine> LinesOf(Ctx c)
    {
        var q = c.Site.Of(data.Query<JournalLine>());
        // The branch filter narrows the lines already limited to the actor's sites; it never
        // widens them.
        return c.Q.BranchId is { } branch ? q.Where(l => l.BranchId == branch) : q;
    }

    /// <summary>El código visto al nivel-PUC de grouping ('' o un valor no numérico = cuenta a cuenta).</summary>
    private static string Level(string code, string grouping) =>
        int.TryParse(grouping, out var n) && code.Length > n ? code[..n] : code;

    /// <summary>Clases de cuenta de resultados: 4 ingresos · 5 gastos · 6-7 costos.</summary>
    private static bool IsResult(string account) =>
        account.Length > 0 && account[0] is >= '4' and <= '7';

    // =========================================================================
    // Libro Mayor y Balance + Estado de Resultados (Contabilidad)
    // =========================================================================

    private async Task<ReportTable> TrialBalanceAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        // Dígitos del código por nivel del PUC (por omisión 4):
        // '' = cuenta a cuenta.
        var grouping = c.Q.Grouping ?? "4";
        var sums = await GroupAccount(c.To, c.From, false, c, null, ct);
        // AccountNamesAsync loads every account. ToDictionary throws if two accounts share a code.
        var names = await AccountNamesAsync(ct);

        var t = new ReportTable(def.Key, def.Title)
            .Text("Cuenta").Text("Nombre")
            .Money("Saldo inicial").Money("Débitos").Money("Créditos").Money("Saldo final");
        // Codes are truncated to the grouping level and summed per truncated code. With grouping
        // "4", account 110505 becomes 1105. A code no longer than the level is kept whole. The
        // name lookup uses the truncated code, so a level with no account of that exact code shows
        // an empty name.
        var rows = sums.Select(m => new
            {
                Code = Level(m.Account, grouping),
                Opening = m.Opening, Debit = m.Debit, Credit = m.Credit,
            })
            .GroupBy(m => m.Code)
            .Select(g => new
            {
                Code = g.Key,
                Opening = g.Sum(m => m.Opening),
                Debit = g.Sum(m => m.Debit),
                Credit = g.Sum(m => m.Credit),
                Closing = g.Sum(m => m.Opening + m.Debit - m.Credit),
            })
            .Where(r => r.Opening != 0 || r.Debit != 0 || r.Credit != 0)
            .OrderBy(r => r.Code, StringComparer.Ordinal)
            .ToList();
        foreach (var r in rows)
            t.Row(r.Code, names.GetValueOrDefault(r.Code, ""),
                  r.Opening, r.Debit, r.Credit, r.Closing);
        var debits = rows.Sum(r => r.Debit);
        var credits = rows.Sum(r => r.Credit);
        t.Totals("", "Sumas iguales", rows.Sum(r => r.Opening), debits, credits,
                 rows.Sum(r => r.Closing));
        t.Kpi("Débitos", debits, ExportColumnKind.Money);
        t.Kpi("Créditos", credits, ExportColumnKind.Money);
        // The difference is marked as a success only on exact equality, with no rounding
        // tolerance.
        t.Kpi("Diferencia", debits - credits, ExportColumnKind.Money,
              debits == credits ? "success" : "danger");
        // This counts the grouped codes shown, not the ledger accounts behind them.
        t.Kpi("Cuentas", rows.Count, ExportColumnKind.Number);
        t.Note("Saldos con signo: débito positivo, crédito negativo.");
        await LateNoteAsync(t, c, ct);
        return t;
    }

    private async Task<ReportTable> IncomeStatementAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        // Year-close entries are dropped so that closing a year to retained earnings does not zero
        // the result accounts inside the period. Filtering with IsResult also guarantees a
        // non-empty code for the a[0] tests in each section.
        var sums = (await GroupAccount(c.To, c.From, true, c, null, ct))
            .Where(s => IsResult(s.Account)).ToList();
        var names = await AccountNamesAsync(ct);
        var t = new ReportTable(def.Key, def.Title)
            .Text("Cuenta").Text("Nombre").Money("Valor");
        // Los saldos con SIGNO del PUC (ingreso = cr − db; costo y gasto = db − cr):
        // la devolución de un ingreso, el costo de ventas con signo negativo de
        // una compra y la recuperación de un gasto NO son un valor absoluto.
        decimal Section(string title, string total, Func<string, bool> belongs, bool sign)
        {
            // The section header row carries no value, so it does not feed any sum.
            t.Row("", title.ToUpperInvariant(), null);
            // A true sign reads credit − debit. An income account with credit 1000 and debit 200
            // shows 800, and a reversal larger than the sales shows negative instead of being made
            // absolute.
            var pick = sums.Select(m => new
                { m.Account, Value = sign ? m.Credit - m.Debit : m.Debit - m.Credit })
                .Where(m => belongs(m.Account) && m.Value != 0)
                .OrderBy(m => m.Account, StringComparer.Ordinal)
                .ToList();
            foreach (var m in pick) t.Row(m.Account, names.GetValueOrDefault(m.Account, ""), m.Value);
            var value = pick.Sum(m => m.Value);
            t.Totals("", total, value);
            return value;
        }
        var income = Section("Ingresos", "Total ingresos", a => a[0] == '4', true);
        var costs = Section("Costos de ventas y de producción", "Total costos",
            a => a[0] is '6' or '7', false);
        // Gross profit is a plain row, so it is not a section total. The net figure also subtracts
        // expenses, which come after this row.
        t.Row("", "UTILIDAD BRUTA", income - costs);
        var expense = Section("Gastos", "Total gastos", a => a[0] == '5', false);
        var net = income - costs - expense;
        t.Totals("", net >= 0 ? "UTILIDAD DEL PERIODO" : "PÉRDIDA DEL PERIODO", net);
        t.Kpi("Ingresos", income, ExportColumnKind.Money, "success");
        t.Kpi("Costos", costs, ExportColumnKind.Money, "danger");
        t.Kpi("Gastos", expense, ExportColumnKind.Money, "danger");
        t.Kpi(net >= 0 ? "Utilidad" : "Pérdida", net, ExportColumnKind.Money, "accent");
        await LateNoteAsync(t, c, ct);
        return t;
    }

    private async Task<ReportTable> BalanceSheetAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        // A la fecha de corte, con el resultado del ejercicio en curso (el año
        // entero hasta el cierre) hasta que se cierre. Las cuentas de resultado
        // SIN cerrar de los EJERCICIOS ANTERIORES se suman al Patrimonio: la
        // base cuadra aunque el año viejo no se haya cerrado a Utilidades.
        var year = new DateOnly(c.Cutoff.Year, 1, 1);
        // Opening here covers everything before the first of January, and Debit and Credit cover
        // the first of January through the cutoff. This split is what separates the current year's
        // result from unclosed prior years. Year-close entries are not excluded here, unlike the
        // income statement.
        var sums = await GroupAccount(c.Cutoff, year, false, c, null, ct);
        var names = await AccountNamesAsync(ct);
        var t = new ReportTable(def.Key, def.Title).Text("Cuenta").Text("Nombre").Money("Valor");
        decimal Fold(char block, string title, bool credit)
        {
            t.Row("", title.ToUpperInvariant(), null);
            // Debit-side blocks give the balance at the cutoff, Opening + Debit − Credit;
            // credit-side blocks give its negation. For a liability with Opening −500, Credit 200
            // and Debit 50, that is 200 − 50 + 500 = 650.
            var pick = sums.Select(m => new
                {
                    m.Account,
                    Value = credit ? m.Credit - m.Debit - m.Opening : m.Opening + m.Debit - m.Credit,
                })
                .Where(m => m.Account.Length > 0 && m.Account[0] == block && m.Value != 0)
                .OrderBy(m => m.Account, StringComparer.Ordinal)
                .ToList();
            foreach (var m in pick) t.Row(m.Account, names.GetValueOrDefault(m.Account, ""), m.Value);
            var total = pick.Sum(m => m.Value);
            t.Totals("", "Total " + title.ToLowerInvariant(), total);
            return total;
        }
        // Only classes 1, 2 and 3 are folded. Classes 4 to 7 enter the equity side through current
        // and prior below, so each result line is counted once.
        var assets = Fold('1', "Activo", false);
        var liabilities = Fold('2', "Pasivo", true);
        var net = Fold('3', "Patrimonio", true);
        var results = sums.Where(m => IsResult(m.Account)).ToList();
        // El resultado del ejercicio en curso: créditos menos débitos de las
        // cuentas de resultado desde el primero de enero.
        var current = results.Sum(m => m.Credit - m.Debit);
        // Y los resultados de los ejercicios ANTERIORES sin cerrar: con el año
        // nuevo la fila «del ejercicio» dice solo el de hoy.
        var prior = -results.Sum(m => m.Opening);
        t.Row("", "Resultado del ejercicio " + c.Cutoff.Year + " sin cerrar", current);
        if (prior != 0)
            t.Row("", "Resultados de años anteriores sin cerrar", prior);
        var equity = net + current + prior;
        t.Totals("", "PASIVO + PATRIMONIO", liabilities + equity);
        t.Kpi("Activo", assets, ExportColumnKind.Money);
        t.Kpi("Pasivo", liabilities, ExportColumnKind.Money, "danger");
        t.Kpi("Patrimonio", equity, ExportColumnKind.Money, "success");
        t.Kpi("Diferencia", assets - liabilities - equity, ExportColumnKind.Money,
              assets == liabilities + equity ? "success" : "danger");
        // This note appears only when prior years still have result balances before the first of
        // January.
        if (prior != 0)
            t.Note("Hay resultados de años anteriores sin cerrar: haga el cierre anual en "
                + "Libro contable › Cierre anual.");
        return t;
    }

    /// <summary>Si hay movimientos en cuentas que el catálogo de cuentas no nombra.</summary>
    private async Task<bool> HasUnclassifiedAsync(ReportTable t, Ctx c, CancellationToken ct)
    {
        var names = await AccountNamesAsync(ct);
        return (await data.ListAsync(LinesOf(c).Select(l => l.Account).Distinct(), ct)).Any(a => !names.ContainsKey(a));
    }

    /// <summary>Nota fina sobre cuentas sin clasificar, si las hay.</summary>
    private async Task LateNoteAsync(ReportTable t, Ctx c, CancellationToken ct)
    {
        if (await HasUnclassifiedAsync(t, c, ct))
            t.Note("Hay movimientos en cuentas no clasificadas (ver el reporte "
                + "Cuentas sin clasificar).");
    }

    public BusinessReportService(IDataStore data, IClock clock, ReferenceData reference, SiteScope sites)
    {
        this.data = data;
        this.clock = clock;
        this.reference = reference;
        this.sites = sites;
    }

    private static CultureInfo Culture => CountryFormat.Culture;

    public async Task<ReportTableDto> RunAsync(Actor actor, string key, ReportQuery q, CancellationToken ct = default)
    {
        // Permission is checked before the key is resolved, so an unknown key is reported only to
        // users who may view reports.
        actor.Require("reports.view");
        var def = ReportCatalog.Find(key)
            ?? throw new AppException(AppErrorKind.NotFound, "report.unknown", "El reporte no existe.");
        // Required filters are validated before any site check, so a missing filter fails without
        // touching the site scope.
        if (def.Required.HasFlag(ReportFilters.Customer) && q.CustomerId is null)
            throw new AppException(AppErrorKind.Validation, "report.customer", "Elija el cliente.");
        if (def.Required.HasFlag(ReportFilters.Supplier) && q.SupplierId is null)
            throw new AppException(AppErrorKind.Validation, "report.supplier", "Elija el proveedor.");
        if (def.Required.HasFlag(ReportFilters.Account) && string.IsNullOrWhiteSpace(q.Account))
            throw new AppException(AppErrorKind.Validation, "report.account", "Elija la cuenta.");
        // The electronic filter is cleared for reports that do not offer it, so a leftover value
        // cannot narrow them.
        if (!def.Filters.HasFlag(ReportFilters.Origin))
            q = q with { Electronic = null };

        // Reports listed in WholeBusiness need access to the whole business, whatever branch,
        // register or warehouse is requested.
        if (WholeBusiness.Contains(def.Key))
            await sites.RequireWholeBusinessAsync(actor, "El reporte «" + def.Title + "»", ct);
        // Each explicit site filter must be within the actor's reach before the context is built.
        if (q.BranchId is { } branch)
            await sites.RequireBranchAsync(actor, branch, ct);
        if (q.RegisterId is { } register)
            await sites.RequireRegisterAsync(actor, register, ct);
        if (q.WarehouseId is { } warehouse)
            await sites.RequireWarehouseAsync(actor, warehouse, ct);

        // The context carries the actor's site scope, which later limits every query through
        // c.Site.
        var c = await ContextAsync(q, await sites.ForAsync(actor, ct), ct);
        // A catalog key with no case here fails as not found rather than returning an empty table.
        var table = def.Key switch
        {
            "ventas-periodo" => await BuildSalesReportAsync(c, def, ct),
            "ventas-producto" => await SalesByProductAsync(def, c, ct),
            "ventas-categoria" => await SalesByCategoryAsync(def, c, ct),
            "ventas-vendedor" => await SalesBySellerAsync(def, c, ct),
            "ventas-cajero" => await SalesByCashierAsync(def, c, ct),
            "ventas-cliente" => await SalesByCustomerAsync(def, c, ct),
            "ventas-medio-pago" => await SalesByPaymentAsync(def, c, ct),
            "ventas-devoluciones" => await Returns(def, c, ct),
            "inventario-existencias" => await StockValueAsync(def, c, ct),
            "inventario-utilidad" => await ProfitAsync(def, c, ct),
            "inventario-rotacion" => await RotationAsync(def, c, ct),
            "inventario-sin-movimiento" => await StaleStockAsync(def, c, ct),
            "inventario-bajo-minimo" => await BelowMinimumAsync(def, c, ct),
            "inventario-lotes" => await LotsExpiringAsync(def, c, ct),
            "compras-periodo" => await PurchasesByPeriodAsync(def, c, ct),
            "compras-proveedor" => await PurchasesBySupplierAsync(def, c, ct),
            "compras-producto" => await PurchasesByProductAsync(def, c, ct),
            "compras-devoluciones" => await PurchaseReturnsAsync(def, c, ct),
            "compras-por-pagar" => await PayablesAgingAsync(def, c, ct),
            "compras-estado-cuenta" => await SupplierStatementAsync(def, c, ct),
            "compras-retenciones" => await RetentionsAsync(def, c, ct),
            "cartera-edades" => await ReceivablesAgingAsync(def, c, ct),
            "cartera-estado-cuenta" => await CustomerStatementAsync(def, c, ct),
            "cartera-abonos" => await CustomerPaymentsAsync(def, c, ct),
            "contabilidad-balance-prueba" => await TrialBalanceAsync(def, c, ct),
            "contabilidad-auxiliar" => await BuildLedgerAsync(c, def, ct),
            "contabilidad-resultados" => await IncomeStatementAsync(def, c, ct),
            "contabilidad-balance-general" => await BalanceSheetAsync(def, c, ct),
            "contabilidad-conciliaciones" => await ReconciliationAsync(def, c, ct),
            "caja-diferencias" => await CashDifferencesAsync(def, c, ct),
            "ventas-libro-iva" => await SalesBookAsync(def, c, ct),
            "compras-libro-iva" => await PurchaseVatBookAsync(def, c, ct),
            _ => throw new AppException(AppErrorKind.NotFound, "report.unknown", "El reporte no existe."),
        };
        // Notes are added after the report body, so they can follow what the report produced.
        await NotesAsync(def, c, table, ct);
        return table.Build();
    }
}
