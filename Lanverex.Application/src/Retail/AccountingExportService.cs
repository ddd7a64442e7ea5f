/*
 * Validates and saves the ledger accounts that the accounting book posts to, and exports the book
 * of a date range as an Excel workbook. Saving goes through every configurable field and
 * normalizes its code. It checks each code against the chart of accounts, adding a sub-account
 * under an existing parent when needed, and stores the result only when it differs from the
 * built-in defaults. Exporting builds the book and records an audit entry. When ClosesPeriod
 * accepts the range, it also closes the ledger through the range end before the single save.
 */
using System.Text.Json;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Accounting;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Exportar contabilidad: las cuentas contables que usa el libro y el libro del periodo en Excel.
/// Al exportar un mes completo ya terminado, cierra ese periodo en la contabilidad.
/// </summary>
public sealed partial class AccountingExportService(
    IDataStore data,
    IUnitOfWork uow,
    IClock clock,
    ReferenceData reference,
    IReportExporter exporter,
    IAuditLog audit,
    LedgerService ledger)
{
    /// <summary>Rango máximo del exportable.</summary>
    public const int MaxDays = 366;

    /// <summary>Las cuentas contables, para editarlas.</summary>
    public async Task<AccountingAccountsDto> GetAccountsAsync(Actor actor, CancellationToken ct = default)
    {
        // Viewing needs only the reports permission, while saving below needs settings.manage.
        actor.Require("reports.view");
        // The accounts come from the business reference data, and AccountsForEditing shapes the
        // stored value for the editor.
        return PostingRules.AccountsForEditing((await reference.BusinessAsync(ct)).AccountingAccounts);
    }

    /// <summary>Guarda las cuentas: solo se aceptan cuentas de detalle y activas del plan (o nuevas, bajo una cuenta del plan).</summary>
    public async Task<AccountingAccountsDto> SaveAccountsAsync(Actor actor, AccountingAccountsDto accounts, CancellationToken ct = default)
    {
        actor.Require("settings.manage");

        // Keyed by code so each field lookup is a dictionary hit. Accounts created below are added
        // here too, so a code repeated in a later field finds the new account instead of creating
        // it twice.
        var chart = (await data.ListAsync(data.Query<LedgerAccount>(), ct)).ToDictionary(a => a.Code);

        // Built-in account set: foreign-only fields fall back to it when left empty, and when the
        // cleaned result equals it nothing is stored.
        var defaults = new AccountingAccountsDto(
            "110505", "111005", "130505", "138095", "413595", "417505", "240805", "249505", "246405", "281505",
            "429581", "143505", "240810", "236540", "220505", "136530", "429553", "421040", "613595", "236701",
            "236801", "370505", "529595", "111005", "280510", "270595", "280505", "429505", "523560", "52959501",
            "42959501", "51959501", "13809501", "510506", "510515", "510518", "510524", "510527", "510548", "510560",
            "510569", "510570", "510568", "510572", "510575", "510578", "510536", "510530", "510533", "510539",
            "252005", "251005", "251505", "252505", "250505", "237005", "238030", "237006", "237010", "236505",
            "133015", "136595", "238095", "280505", "133005", "41359501", "523550", "281595", "523560", "13809502",
            "530515", "135515", "135517", "135518", "135515", "236575", "531520", decimal.Zero, "246410", "110520",
            "111020");
        // Starts from the defaults and replaces fields one at a time through the record setters,
        // so clean always holds a complete set.
        var clean = defaults;

        // Used as it stands: when the reference currency code equals the legal one, this is false
        // and the fields in foreignOnly skip validation.
        var colombia = CountryFormat.Current.ReferenceCurrency.Code != CountryFormat.Legal.Code;
        string[] foreignOnly = ["IGTF por pagar", "Caja en divisas", "Bancos en divisas"];

        // Each entry of Fields pairs a display name with a getter and a setter that returns an
        // updated copy of the record.
        foreach (var (field, get, set) in Fields)
        {
            var code = LedgerAccount.NormalizeCode(get(accounts));

            // These fields bypass every check below: an empty code keeps the default, and any
            // other code is taken as typed.
            if (!colombia && foreignOnly.Contains(field))
            {
                clean = set(clean, code.Length == 0 ? get(defaults) : code);
                continue;
            }

            // After normalization a code must be 1 to 12 ASCII digits.
            if (code.Length == 0 || code.Length > 12 || !code.All(char.IsAsciiDigit))
            {
                throw new AppException(AppErrorKind.Validation, "accounting.account",
                    $"La cuenta de «{field}» debe tener solo números (máximo 12).");
            }

            // An unknown code longer than six digits is accepted when the code minus its last two
            // digits exists in the chart, e.g. 52959501 under 529595. Shorter unknown codes, or
            // ones without that parent, fail.
            if (!chart.TryGetValue(code, out var account))
            {
                // Código desconocido: se busca la cuenta padre y se agrega debajo de ella.
                var parent = code.Length > 6 && chart.TryGetValue(code[..^2], out var p) ? p : null;
                if (parent is null)
                {
                    throw new AppException(AppErrorKind.Validation, "accounting.account_missing",
                        $"La cuenta {code} de «{field}» no está en el plan de cuentas.");
                }

                // The new account copies the parent's name and nature.
                account = new LedgerAccount(code, parent.Name, parent.Nature, false);
                // The new account is only queued here and is persisted by the SaveChangesAsync at
                // the end, which never runs if a later field or the percentage fails validation.
                data.Add(account);
                chart[code] = account;
            }

            // These checks also apply to a just-created account, not only to existing ones.
            if (!account.AllowsPosting)
            {
                throw new AppException(AppErrorKind.Validation, "accounting.account_level",
                                       $"«{field}»: {code} es una cuenta de resumen; use una subcuenta o un auxiliar.");
            }

            if (!account.IsActive)
            {
                throw new AppException(AppErrorKind.Validation, "accounting.account_inactive",
                                       $"«{field}»: la cuenta {code} está inactiva.");
            }

            clean = set(clean, code);
        }

        // Porcentaje de autorretención: 0–100.
        var autoRetention = accounts.AutoRetentionPercent;
        // Both bounds are inclusive, so 0 and 100 pass.
        if (autoRetention < 0m || autoRetention > 100m)
        {
            throw new AppException(AppErrorKind.Validation, "accounting.auto_retention",
                                   "El porcentaje de autorretención va de 0 a 100.");
        }

        // Rounded to four decimals, so 2.41666 is stored as 2.4167.
        clean = clean with { AutoRetentionPercent = decimal.Round(accounts.AutoRetentionPercent, 4) };

        var business = await reference.BusinessAsync(ct);
        // Record equality compares every field, so a set identical to the defaults stores null
        // rather than a serialized copy.
        business.SetAccountingAccounts(clean == defaults ? null : JsonSerializer.Serialize(clean, Json));

        // The audit entry and the settings change are committed in the same save.
        audit.Add(new AuditEntry(clock.UtcNow, "accounting.accounts_changed", actor.UserId, null, actor.Terminal));
        await uow.SaveChangesAsync(ct);

        return clean;
    }

    /// <summary>Libro contable del rango, en Excel.</summary>
    /// <remarks>Antes de guardar cierra el periodo en la contabilidad cuando el rango es el libro completo de un mes
    /// ya terminado que sigue al último cierre.</remarks>
    public async Task<(byte[] Bytes, string FileName)> ExportAsync(
        Actor actor, DateOnly from, DateOnly to, bool? electronic = null, CancellationToken ct = default)
    {
        actor.Require("accounting.export");
        // Reversed bounds are swapped rather than rejected.
        if (to < from) { (from, to) = (to, from); }

        // The book is built before any close, so its content reflects the ledger as it was before
        // closing.
        var book = await BuildAsync(actor, from, to, ct, electronic);
        var business = await reference.BusinessAsync(ct);
        // Business-local time, passed to the workbook.
        var now = clock.ToLocal(clock.UtcNow, business.TimeZoneId);

        // El cierre sólo corre para el libro completo (sin filtrar electrónicos) de un mes entero ya terminado.
        var closesPeriod = await ClosesPeriodAsync(from, to, electronic, ct);

        audit.Add(new AuditEntry(clock.UtcNow, "accounting.exported", actor.UserId, null, actor.Terminal,
            $"{from:yyyy-MM-dd} a {to:yyyy-MM-dd}{(closesPeriod ? "" : " (parcial, sin cerrar el periodo)")}"));
        if (closesPeriod)
        {
            // Closing runs before the save so it and the audit entry are committed together.
            await ledger.CloseThroughAsync(actor, to, ct);
        }
        await uow.SaveChangesAsync(ct);

        // The workbook is produced only after saving, titled with the trade name or the business
        // name when none is set.
        var bytes = exporter.Workbook(book.Sheets, business.TradeName ?? business.Name, now);
        // The name carries both bounds as yyyyMMdd plus a suffix only when filtered: -electronicos
        // for true, -pos for false.
        return (bytes, $"contabilidad-{from:yyyyMMdd}-{to:yyyyMMdd}{(electronic is null ? "" : electronic == true ? "-electronicos" : "-pos")}.xlsx");
    }

    private async Task<bool> ClosesPeriodAsync(DateOnly from, DateOnly to, bool? electronic, CancellationToken ct)
    {
        var business = await reference.BusinessAsync(ct);
        // Today is the business-local date, so the to < today test in ClosesPeriod uses the
        // business day, not the UTC one.
        var today = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, business.TimeZoneId));
        // ClosesPeriod needs the day after to to fall on the 1st, so to is a month's last day.
        // From must leave no gap after the last close: closed through the 31st allows from up to
        // the next 1st, and with no close from must be a 1st. From need not share to's month.
        return ClosesPeriod(from, to, electronic, await ledger.ClosedThroughAsync(ct), today);
    }

    /// <summary>Si exportar este rango cierra el período en la contabilidad: sólo el libro completo de un mes ya
    /// terminado, que empiece a más tardar el día siguiente al último cierre (o el día 1 si nunca se cerró).</summary>
    internal static bool ClosesPeriod(DateOnly from, DateOnly to, bool? electronic, DateOnly? closedThrough,
                                      DateOnly today)
        => electronic is null && to < today && to.AddDays(1).Day == 1
           && (closedThrough is { } closed ? from <= closed.AddDays(1) : from.Day == 1);

    /// <summary>
    /// A given method name wins over the fixed label, and methods outside the four listed map to
    /// Otro.
    /// </summary>
    private static string Label(PaymentMethod method, string? name = null) => name ?? method switch
    {
        PaymentMethod.Cash => "Efectivo",
        PaymentMethod.Card => "Tarjeta",
        PaymentMethod.Transfer => "Transferencia",
        PaymentMethod.CustomerCredit => "Crédito",
        _ => "Otro"
    };

    /// <summary>
    /// Each sale's amounts are multiplied by its Sign, and the totals row repeats the same sums
    /// over all sales. That row matches the 14 columns with five blanks, the Total label, six
    /// amounts and two blanks. Otros impuestos adds taxes that are neither IVA nor INC to the
    /// liquor tax. Payments are grouped by method, labelled from the first payment's name and
    /// summed in N0 format.
    /// </summary>
    private static ExportRequest SalesSheet(List<Sale> sales,
                                            Func<DateTime, DateTime> local,
                                            Func<Guid, DateTime, DateOnly> posted) =>
        new(ExportFormat.Excel, "Ventas",
            [new ExportColumn("Fecha", ExportColumnKind.Date), new ExportColumn("Fecha contable", ExportColumnKind.Date), new ExportColumn("Documento"), new ExportColumn("Tipo"),
             new ExportColumn("NIT / Documento"), new ExportColumn("Cliente"), new ExportColumn("Base", ExportColumnKind.Money),
             new ExportColumn("IVA", ExportColumnKind.Money), new ExportColumn("INC", ExportColumnKind.Money),
             new ExportColumn("Otros impuestos", ExportColumnKind.Money),
             new ExportColumn("Propina", ExportColumnKind.Money), new ExportColumn("Total", ExportColumnKind.Money),
             new ExportColumn("Medios de pago"), new ExportColumn("Factura electrónica")],
            [.. sales.Select(s => (IReadOnlyList<string>)[
                Date(local(s.IssuedUtc)), Day(posted(s.Id, s.IssuedUtc)), s.Number,
                s.Kind == SaleKind.Return ? "Devolución" : "Venta", s.CustomerDocument, s.CustomerName,
                Money(s.Sign * s.Lines.Sum(l => l.Base)),
                Money(s.Sign * s.Lines.Where(l => l.TaxKind == TaxKind.Iva).Sum(l => l.Tax)),
                Money(s.Sign * s.Lines.Where(l => l.TaxKind == TaxKind.Inc).Sum(l => l.Tax)),
                Money(s.Sign * (s.Lines.Where(l => l.TaxKind is not TaxKind.Iva and not TaxKind.Inc).Sum(l => l.Tax) + s.Lines.Sum(l => l.LiquorTax))),
                Money(s.Sign * s.Tip), Money(s.Sign * s.Total),
                string.Join(", ", s.Payments.GroupBy(p => p.Method).Select(g => $"{Label(g.Key, g.First().MethodName)} {g.Sum(p => p.Amount):N0}")),
                s.FiscalStatus == FiscalStatus.Electronic ? "Sí" : "No"
            ])],
            null,
            [null, null, null, null, null, "Total", Money(sales.Sum(s => s.Sign * s.Lines.Sum(l => l.Base))),
             Money(sales.Sum(s => s.Sign * s.Lines.Where(l => l.TaxKind == TaxKind.Iva).Sum(l => l.Tax))),
             Money(sales.Sum(s => s.Sign * s.Lines.Where(l => l.TaxKind == TaxKind.Inc).Sum(l => l.Tax))),
             Money(sales.Sum(s => s.Sign * (s.Lines.Where(l => l.TaxKind is not TaxKind.Iva and not TaxKind.Inc).Sum(l => l.Tax) + s.Lines.Sum(l => l.LiquorTax)))),
             Money(sales.Sum(s => s.Sign * s.Tip)), Money(sales.Sum(s => s.Sign * s.Total)), null, null]);
}
