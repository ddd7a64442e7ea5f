namespace Lanverex.Application.Retail;

using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Sales;

/// <summary>Construye archivos de exportación para software externo: Siigo, Alegra y mapeos contables propios.</summary>
public sealed partial class AccountingExportService
{
    /// <summary>Excel de cuadres: una fila por cada cierre y forma de pago. «Esperado» y «Contado» se pasan a la
    /// moneda nacional con la tasa del cierre, para que cuadren con la «Diferencia»; «Base inicial» ya está en la
    /// moneda nacional (es de la sesión, no de cada medio de pago).</summary>
    /// <param name="local">hora UTC → hora de la tienda.</param>
    private static ExportRequest CashSheet(List<CashSession> sessions, Dictionary<Guid, string> registers,
        Func<DateTime, DateTime> local) => new(
        ExportFormat.Excel,
        "Cuadres de caja",
        [
            new ExportColumn("Cierre", ExportColumnKind.Text), new ExportColumn("Caja", ExportColumnKind.Text),
            new ExportColumn("Apertura", ExportColumnKind.Date), new ExportColumn("Cierre", ExportColumnKind.Date),
            new ExportColumn("Abrió", ExportColumnKind.Text), new ExportColumn("Cerró", ExportColumnKind.Text),
            new ExportColumn("Base inicial", ExportColumnKind.Money), new ExportColumn("Medio", ExportColumnKind.Text),
            new ExportColumn("Esperado", ExportColumnKind.Money), new ExportColumn("Contado", ExportColumnKind.Money),
            new ExportColumn("Diferencia", ExportColumnKind.Money),
        ],
        sessions.SelectMany(s => s.Counts.OrderBy(c => c.Method).Select(c => (IReadOnlyList<string>)[
            s.ZNumber, registers.GetValueOrDefault(s.RegisterId, "CAJA"),
            Date(local(s.OpenedUtc)), Date(local(s.ClosedUtc!.Value)), s.OpenedByName, s.ClosedByName,
            Money(s.OpeningAmount),
            Label(c.Method) + (c.Currency.Length > 0 ? " " + c.Currency : ""),
            Money(Math.Round(c.Expected * c.Rate, 2)), Money(Math.Round(c.Counted * c.Rate, 2)),
            Money(c.LegalDifference)])).ToList());

    /// <summary>Excel del movimiento contable: una fila por movimiento, con cuenta, nombre de la cuenta,
    /// NIT/documento del tercero, el tercero y el detalle del movimiento; al final, la fila de los totales.</summary>
    private static ExportRequest JournalSheet(List<JournalLine> journal, Dictionary<string, string> names) => new(
        ExportFormat.Excel,
        "Movimiento contable",
        [
            new ExportColumn("Fecha", ExportColumnKind.Date), new ExportColumn("Comprobante", ExportColumnKind.Text),
            new ExportColumn("Cuenta", ExportColumnKind.Text), new ExportColumn("Nombre de la cuenta", ExportColumnKind.Text),
            new ExportColumn("NIT / Documento", ExportColumnKind.Text), new ExportColumn("Tercero", ExportColumnKind.Text),
            new ExportColumn("Detalle", ExportColumnKind.Text), new ExportColumn("Débito", ExportColumnKind.Money),
            new ExportColumn("Crédito", ExportColumnKind.Money),
        ],
        journal.Select(j => (IReadOnlyList<string>)[
            Day(j.Date), j.Voucher, j.Account, names.GetValueOrDefault(j.Account), j.ThirdPartyId, j.ThirdParty,
            j.Detail, Money(j.Debit), Money(j.Credit)]).ToList(),
        Totals: [null, null, null, null, null, null, "Sumas iguales", Money(journal.Sum(j => j.Debit)), Money(journal.Sum(j => j.Credit))]);

    /// <summary>Excel del balance de prueba: una fila por cuenta, con sus débitos, créditos y saldo; al final, la
    /// fila de los totales.</summary>
    private static ExportRequest TrialBalanceSheet(List<JournalLine> journal, Dictionary<string, string> names) => new(
        ExportFormat.Excel,
        "Balance de prueba",
        [
            new ExportColumn("Cuenta", ExportColumnKind.Text), new ExportColumn("Nombre", ExportColumnKind.Text),
            new ExportColumn("Débitos", ExportColumnKind.Money), new ExportColumn("Créditos", ExportColumnKind.Money),
            new ExportColumn("Saldo (débito − crédito)", ExportColumnKind.Money),
        ],
        journal.GroupBy(j => j.Account, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => (IReadOnlyList<string>)[
                g.Key, names.GetValueOrDefault(g.Key), Money(g.Sum(j => j.Debit)), Money(g.Sum(j => j.Credit)),
                Money(g.Sum(j => j.Debit - j.Credit))]).ToList(),
        Totals: [null, "Sumas iguales", Money(journal.Sum(j => j.Debit)), Money(journal.Sum(j => j.Credit)),
            Money(journal.Sum(j => j.Debit - j.Credit))]);

    /// <summary>«IVA (19%)» / «INC (8%)» / «Exento» / «Excluido» a partir del impuesto del catálogo.</summary>
    private static string TaxName(TaxKind kind, string code) => kind switch
    {
        TaxKind.Iva => $"IVA ({code})",
        TaxKind.Inc => $"INC ({code})",
        TaxKind.Exempt => "Exento",
        _ => $"Excluido ({code})",
    };

    /// <summary>Fecha y hora local con cultura invariante (la zona ya viene aplicada).</summary>
    private static string Date(DateTime local) => local.ToString("yyyy-MM-dd HH:mm", Inv);
    /// <summary>Día del movimiento contable (YYYY-MM-DD).</summary>
    private static string Day(DateOnly day) => day.ToString("yyyy-MM-dd", Inv);
    /// <summary>Valor monetario a 2 decimales, sin ceros de más, con punto decimal.</summary>
    private static string Money(decimal value) => value.ToString("0.##", Inv);
    /// <summary>Cantidad a 2 decimales, sin ceros de más, con punto decimal.</summary>
    private static string Number(decimal value) => value.ToString("0.##", Inv);
}
