/*
 * Builds an account ledger report with the balance before the period, each journal line dated
 * within the period carrying a running balance, and a closing totals row with KPIs. The ledger
 * joins the account's lines to their entries, sorts them in memory, then writes the rows, titled
 * with a name from the seeded chart or stored accounts.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    /// <summary>Libro auxiliar de la cuenta: saldo anterior, movimientos y saldo final.</summary>
    private async Task<ReportTable> BuildLedgerAsync(Ctx c, Lanverex.Contracts.ReportDefinition def, CancellationToken ct)
    {
        string account = LedgerAccount.NormalizeCode(c.Q.Account);
        var names = await AccountNamesAsync(ct);
        var sums = await GroupAccount(c.From.AddDays(-1), c.From, false, c, account, ct);
        // The opening balance adds each group's opening plus debits minus credits; for example
        // opening 100, debit 30, credit 10 gives 120.
        decimal opening = sums.Sum(s => s.Opening + s.Debit - s.Credit);

        var from = c.From;
        var to = c.To;
        var rows = await data.ListAsync(
            from l in AccountStartsWith(LinesOf(c), account)
            join e in data.Query<JournalEntry>().Where(e => e.Date >= @from && e.Date <= to)
                 on l.EntryId equals e.Id
            select new { e.Date, e.PostedUtc, e.Voucher, l.LineNo, l.Account, l.ThirdPartyId, l.ThirdPartyName, l.Detail, l.Debit, l.Credit }, ct);
        // Line number is the last tie-breaker, so lines sharing date, posting time and voucher
        // keep a fixed order and the running balance follows it.
        var lista = rows.OrderBy(m => m.Date).ThenBy(m => m.PostedUtc).ThenBy(m => m.Voucher, StringComparer.Ordinal)
                        .ThenBy(m => m.LineNo).ToList();

        var t = new ReportTable(def.Key, $"Libro auxiliar · {account} {names.GetValueOrDefault(account, "")}".TrimEnd())
            .Date("Fecha").Text("Comprobante").Text("Cuenta").Text("Tercero").Text("Detalle").Money("Débito").Money("Crédito").Money("Saldo");
        decimal running = opening;
        // The opening row leaves debit and credit empty and shows only the balance.
        t.Row(null, "", account, "", "Saldo anterior", null, null, opening);
        foreach (var m in lista)
        {
            // Debits raise and credits lower the balance: from 120, a debit of 50 then a credit of
            // 20 gives 170, then 150.
            running += m.Debit - m.Credit;
            t.Row(m.Date, m.Voucher, m.Account,
                string.IsNullOrEmpty(m.ThirdPartyName) ? m.ThirdPartyId ?? "" : $"{m.ThirdPartyName} ({m.ThirdPartyId})",
                m.Detail, m.Debit, m.Credit, running);
        }
        // Totals cover only the period's lines; the opening balance enters only the final balance.
        t.Totals(null, "", "", "", "Saldo final", lista.Sum(m => m.Debit), lista.Sum(m => m.Credit), running);
        t.Kpi("Saldo anterior", opening, ExportColumnKind.Money);
        t.Kpi("Débitos", lista.Sum(m => m.Debit), ExportColumnKind.Money);
        t.Kpi("Créditos", lista.Sum(m => m.Credit), ExportColumnKind.Money);
        t.Kpi("Saldo final", running, ExportColumnKind.Money, tone: "accent");
        return t;
    }

    /// <summary>Nombres de cuenta conocidos del catálogo activo y de la tabla de cuentas.</summary>
    private async Task<Dictionary<string, string>> AccountNamesAsync(CancellationToken ct)
    {
        var country = await reference.CountryAsync(ct);
        var names = country.Seeds.ChartOfAccounts().ToDictionary(a => a.Code, a => a.Name);
        foreach (var a in await data.ListAsync(data.Query<LedgerAccount>().Select(a => new { a.Code, a.Name }), ct))
            names[a.Code] = a.Name;
        return names;
    }
}
