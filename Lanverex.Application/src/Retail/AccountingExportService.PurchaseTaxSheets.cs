using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Builds the accounting exports: the purchases journal, the purchase returns and supplier credit
/// notes, the movements posted on another date, and the tax breakdown by rate, including the net
/// taxes from the journal. All figures are the transactions’ signed amounts — negative for credit
/// notes.
/// </summary>
public sealed partial class AccountingExportService
{
    /// <summary>
    /// The Compras sheet: one row per purchase invoice for the period — number, the supplier
    /// facts as invoiced, the document date and the accounting date, the taxes by layer, and the
    /// total to pay, with a totals row for the sheet. Cash and on-credit purchases alike; the
    /// payment form column says which.
    /// </summary>
    private static ExportRequest PurchasesSheet(List<PurchaseEntry> purchases,
        Func<DateTime, DateTime> local, Func<Guid, DateTime, DateOnly> posted) => new(
        ExportFormat.Excel, "Compras",
        new ExportColumn[]
        {
            new("Fecha", ExportColumnKind.Date), new("Fecha contable", ExportColumnKind.Date),
            new("Documento", ExportColumnKind.Text),
            new("NIT proveedor", ExportColumnKind.Text), new("Proveedor", ExportColumnKind.Text),
            new("Factura del proveedor", ExportColumnKind.Text),
            new("Subtotal", ExportColumnKind.Money), new("Descuentos", ExportColumnKind.Money),
            new("IVA", ExportColumnKind.Money), new("Otros impuestos", ExportColumnKind.Money),
            new("Retenciones", ExportColumnKind.Money), new("Total a pagar", ExportColumnKind.Money),
            new("Forma de pago", ExportColumnKind.Text)
        },
        [.. purchases.Select(p => (IReadOnlyList<string>)new[]
        {
            Date(local(p.OccurredUtc)), Day(posted(p.Id, p.OccurredUtc)), p.Number,
            p.SupplierTaxId, p.SupplierName, p.InvoiceReference,
            Money(p.Subtotal), Money(p.DiscountTotal), Money(p.TaxTotal), Money(p.AdditionalTaxTotal), Money(p.RetentionTotal),
            Money(p.Payable != 0m ? p.Payable : p.Total),
            p.OnCredit ? "Crédito" + (p.DueOn is { } due ? $" (vence {due:dd/MM/yyyy})" : "") : "Contado"
        })],
        Filters: null,
        Totals: new[] { null, null, null, null, "Total", null, Money(purchases.Sum(p => p.Subtotal)), Money(purchases.Sum(p => p.DiscountTotal)),
            Money(purchases.Sum(p => p.TaxTotal)), Money(purchases.Sum(p => p.AdditionalTaxTotal)), Money(purchases.Sum(p => p.RetentionTotal)),
            Money(purchases.Sum(p => p.Payable != 0m ? p.Payable : p.Total)), null });

    /// <summary>
    /// The Devoluciones de compras sheet: one row per goods-return note, anulación and supplier
    /// credit note, each referring to its purchase by number, with how it was settled and a
    /// totals row for the sheet.
    /// </summary>
    private static ExportRequest PurchaseReturnsSheet(List<PurchaseReturn> returns,
        Func<DateTime, DateTime> local, Func<Guid, DateTime, DateOnly> posted) => new(
        ExportFormat.Excel, "Devoluciones de compras",
        new ExportColumn[]
        {
            new("Fecha", ExportColumnKind.Date), new("Fecha contable", ExportColumnKind.Date),
            new("Documento", ExportColumnKind.Text), new("Tipo", ExportColumnKind.Text),
            new("NIT proveedor", ExportColumnKind.Text), new("Proveedor", ExportColumnKind.Text),
            new("Compra", ExportColumnKind.Text),
            new("Nota del proveedor", ExportColumnKind.Text),
            new("Subtotal", ExportColumnKind.Money), new("Recargos", ExportColumnKind.Money),
            new("IVA", ExportColumnKind.Money), new("Otros impuestos", ExportColumnKind.Money),
            new("Retenciones", ExportColumnKind.Money), new("Total", ExportColumnKind.Money),
            new("Compensación", ExportColumnKind.Text)
        },
        [.. returns.Select(r => (IReadOnlyList<string>)new[]
        {
            Date(local(r.OccurredUtc)), Day(posted(r.Id, r.OccurredUtc)), r.Number,
            r.Kind switch { PurchaseReturnKind.Annulment => "Anulación", PurchaseReturnKind.CreditNote => "Nota crédito", _ => "Devolución" },
            r.SupplierTaxId, r.SupplierName, r.PurchaseNumber, r.SupplierCreditNote,
            Money(r.Subtotal), Money(r.ChargesTotal), Money(r.TaxTotal), Money(r.AdditionalTaxTotal), Money(r.RetentionTotal), Money(r.Total),
            r.Settlement switch { PurchaseReturnSettlement.Cash => "Efectivo", PurchaseReturnSettlement.Transfer => "Transferencia", _ => "Abono a la cuenta" }
        })],
        Filters: null,
        Totals: new[] { null, null, null, null, null, "Total", null, null,
            Money(returns.Sum(r => r.Subtotal)), Money(returns.Sum(r => r.ChargesTotal)), Money(returns.Sum(r => r.TaxTotal)),
            Money(returns.Sum(r => r.AdditionalTaxTotal)), Money(returns.Sum(r => r.RetentionTotal)), Money(returns.Sum(r => r.Total)), null });

    /// <summary>
    /// The <i>Causados en otra fecha</i> sheet: the movements of the period whose document date
    /// differs from the accounting date they are posted on, in date order.
    /// Null when every movement lands on its own day.
    /// </summary>
    private static ExportRequest? OtherDateSheet(List<Sale> sales, List<PurchaseEntry> purchases,
        List<PurchaseReturn> returns,
        Func<DateTime, DateTime> local, Func<Guid, DateTime, DateOnly> posted)
    {
        // One row per sale, credit note, purchase and purchase return whose posted day differs
        // from the local calendar day of its timestamp. Both sides are compared as DateOnly, so a
        // different time on the same day never counts. Ordering by the UTC instant keeps the three
        // kinds interleaved chronologically.
        var rows = sales.Select(s => (Type: s.Kind == SaleKind.Return ? "Devolución de venta" : "Venta",
                Number: s.Number, s.Id, OccurredUtc: s.IssuedUtc))
            .Concat(purchases.Select(p => (Type: "Compra", Number: p.Number, p.Id, p.OccurredUtc)))
            .Concat(returns.Select(r => (Type: "Devolución o nota crédito de compra", Number: r.Number, r.Id, r.OccurredUtc)))
            .Where(x => posted(x.Id, x.OccurredUtc) != DateOnly.FromDateTime(local(x.OccurredUtc)))
            .OrderBy(x => x.OccurredUtc)
            .Select(x => (IReadOnlyList<string>)new[]
            {
                x.Type, x.Number, Date(local(x.OccurredUtc)), Day(posted(x.Id, x.OccurredUtc))
            })
            .ToList();
        // An empty list means every movement posts on its own day, and the caller gets no sheet
        // rather than a sheet with only headers.
        if (rows.Count == 0)
        {
            return null;
        }
        return new ExportRequest(ExportFormat.Excel, "Causados en otra fecha",
            new ExportColumn[]
            {
                new("Tipo", ExportColumnKind.Text), new("Documento", ExportColumnKind.Text),
                new("Fecha del documento", ExportColumnKind.Date), new("Fecha contable", ExportColumnKind.Date)
            },
            rows, Filters: null);
    }

    /// <summary>
    /// Sales by tax rate with base and tax (credit notes with their sign), the liquor tax (ICL)
    /// collected on the sales, then from the journal the net IVA descontable and the retentions
    /// practiced.
    /// </summary>
    private static ExportRequest TaxSheet(List<Sale> sales, List<JournalLine> journal, AccountingAccountsDto a)
    {
        // Lines are grouped by kind, rate and code together, so two codes at the same rate stay on
        // separate rows. Higher rates come first within a kind. Sign makes credit notes subtract:
        // a 19% sale with base 100 and tax 19, less a credit note with base 20 and tax 3.8, gives
        // base 80 and tax 15.2.
        var rows = sales.SelectMany(s => s.Lines.Select(l => (s.Sign, Line: l)))
            .GroupBy(x => (x.Line.TaxKind, x.Line.TaxPercent, x.Line.TaxCode))
            .OrderBy(g => g.Key.TaxKind).ThenByDescending(g => g.Key.TaxPercent)
            .Select(g => (IReadOnlyList<string>)new[]
            {
                "Ventas", TaxName(g.Key.TaxKind, g.Key.TaxCode), Number(g.Key.TaxPercent),
                Money(g.Sum(x => x.Sign * x.Line.Base)),
                Money(g.Sum(x => x.Sign * x.Line.Tax))
            })
            .ToList();
        // This is the balance of every journal line on the account, read in the account's nature.
        // With debits of 190 and credits of 38, debit nature gives 152 and credit nature gives
        // -152.
        decimal Net(string account, bool debitNature) =>
            journal.Where(m => m.Account == account).Sum(n => debitNature ? n.Debit - n.Credit : n.Credit - n.Debit);
        // Each sale's liquor tax carries its sign, so ICL on credit notes reduces the total.
        var liquorTax = sales.Sum(s => s.Sign * s.Lines.Sum(l => l.LiquorTax));
        // A zero total leaves the row out, including when sales and their returns cancel exactly.
        if (liquorTax != 0)
        {
            rows.Add(new[] { "Ventas", "ICL (impuesto al consumo de licores)", null, null, Money(liquorTax) });
        }
        // Deductible VAT is read as a debit-nature account. Purchases debit it and returns or
        // credit notes credit it, so the figure comes out already net of them.
        var vat = Net(a.VatDeductible, debitNature: true);
        if (vat != 0)
        {
            rows.Add(new[] { "Compras", "IVA descontable (neto de devoluciones y notas crédito)", null, null, Money(vat) });
        }
        // The three retention accounts share one path; only their labels and accounts differ.
        foreach (var (label, account) in new[]
        {
            ("Retención en la fuente practicada", a.Retentions),
            ("ReteIVA practicado", a.RetentionVat),
            ("ReteICA practicado", a.RetentionIca)
        })
        {
            // Retentions practiced are read in credit nature, so a reversal posted as a debit
            // lowers the amount.
            var amount = Net(account, debitNature: false);
            // As with the other journal rows, an account that nets to zero adds no row.
            if (amount != 0)
            {
                rows.Add(new[] { "Compras", label, null, null, Money(amount) });
            }
        }
        return new ExportRequest(
            ExportFormat.Excel,
            "Impuestos",
            new ExportColumn[]
            {
                new("Origen", ExportColumnKind.Text), new("Impuesto", ExportColumnKind.Text),
                new("Tarifa %", ExportColumnKind.Number),
                new("Base", ExportColumnKind.Money), new("Valor", ExportColumnKind.Money)
            },
            rows,
            Filters: null);
    }
}
