/*
 * Builds Excel export requests for single documents, not listings. Quotes and orders, inventory
 * vouchers, purchases, purchase returns and purchase orders each become a line document. Manual
 * debts, supplier payments and cash receipts each become a one-row, one-value document. Every
 * builder composes a title and header strings, using null for absent fields, and then hands off to
 * Lines or Single. Those two drop blank header entries, append the notes and fix the format to
 * Excel. Cell values go through the invariant Amount and Qty helpers, while header text uses the
 * country Money format.
 */
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Documentos que no son una lista tabular — comprobantes con un valor único (un pago,
/// un recibo, una deuda) y las cotizaciones/órdenes/vales, que sí llevan líneas. Cada
/// uno se arma como una solicitud de exportación, igual que los listados.
/// </summary>
public static class DocumentSheets
{
    /// <summary>
    /// Cells are written with the invariant culture so the decimal separator is always '.' whatever
    /// the thread culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Keeps the decimal's full scale and does not round, so 1500.50m becomes "1500.50".
    /// </summary>
    public static string Amount(decimal value) => value.ToString(Inv);
    /// <summary>
    /// Trailing zeros are dropped and anything past four decimals is rounded: 12.5000m gives
    /// "12.5", 3m gives "3" and 0.123456m gives "0.1235".
    /// </summary>
    public static string Qty(decimal value) => value.ToString("0.####", Inv);
    /// <summary>
    /// A DateOnly is printed as is, with no time-zone shift.
    /// </summary>
    public static string Day(DateOnly date) => date.ToString("dd/MM/yyyy", Inv);
    /// <summary>
    /// This overload treats the value as UTC and converts it to business time before formatting, so
    /// the AM/PM designator comes from the country culture.
    /// </summary>
    public static string Day(DateTime utc) =>
        BusinessTime.ToBusinessTime(utc).ToString("dd/MM/yyyy h:mm tt", CountryFormat.Culture);

    /// <summary>Un documento de líneas: cotización, pedido, orden de compra o vale.</summary>
    public static ExportRequest Lines(
        string title,
        IEnumerable<string> header,
        IReadOnlyList<ExportColumn> columns,
        IReadOnlyList<IReadOnlyList<string>> rows,
        IReadOnlyList<string>? totals = null,
        string? notes = null)
    {
        // Null or whitespace header entries are removed, which lets callers put null for a missing
        // field. A prefixed entry such as "Cliente: " plus null is never blank, so it is kept. The
        // h! only quiets the nullability checker.
        var meta = header.Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h!).ToList();
        // Notes always come after the header lines.
        if (!string.IsNullOrWhiteSpace(notes)) meta.Add("Observaciones: " + notes);

        // Totals are passed as given and may be null, meaning no totals row.
        return new ExportRequest(ExportFormat.Excel, title, columns, rows, meta, totals);
    }

    public static ExportRequest Quote(QuoteDto q)
    {
        // Any type other than Order is titled as a quote.
        var title = (q.Type == QuoteType.Order ? "Pedido" : "Cotización") + " " + q.Number;

        // One date serves two meanings: for orders it is the delivery date and for quotes the
        // validity date. When it is absent the entry is null and Lines drops it.
        var header = new[]
        {
            "Cliente: " + q.CustomerName + " · " + q.CustomerDocument,
            "Fecha: " + Day(q.CreatedUtc),
            q.ValidUntil is { } d
                ? (q.Type == QuoteType.Order ? "Entrega: " + Day(d) : "Válida hasta: " + Day(d))
                : null,
            "Elaboró: " + q.User,
        };

        // The totals row has seven cells, aligned with the seven columns. The discount cell sums
        // the line discounts, but the total cell is q.Total and not a sum of the line totals.
        return Lines(title, header,
            [
                new("Código"), new("Producto"), new("Cantidad", ExportColumnKind.Number),
                new("Unidad"), new("Precio unit.", ExportColumnKind.Money),
                new("Descuento", ExportColumnKind.Money), new("Total", ExportColumnKind.Money),
            ],
            [.. q.Lines.Select(l => (IReadOnlyList<string>)[
                l.Code, l.Name, Qty(l.Quantity), l.Unit,
                Amount(l.UnitPrice), Amount(l.Discount), Amount(l.Total)])],
            ["", "Total", "", "", "", Amount(q.Lines.Sum(l => l.Discount)), Amount(q.Total)],
            q.Notes);
    }

    public static ExportRequest Voucher(VoucherDto v)
    {
        // The title prefix depends on the voucher direction, and the reason line comes from the
        // concept label.
        var title = VoucherConcepts.Title(v.Direction) + " " + v.Number;

        var header = new[]
        {
            "Motivo: " + VoucherConcepts.Label(v.Concept),
            "Bodega: " + v.Warehouse,
            "Fecha: " + Day(v.OccurredUtc),
            "Registró: " + v.User,
        };

        // The quantity total adds every line's quantity, whatever the product or unit.
        return Lines(title, header,
            [
                new("Código"), new("Producto"), new("Cantidad", ExportColumnKind.Number),
                new("Lote"), new("Costo unit.", ExportColumnKind.Money),
                new("Total", ExportColumnKind.Money),
            ],
            [.. v.Lines.Select(l => (IReadOnlyList<string>)[
                l.Code, l.Name, Qty(l.Quantity), l.LotNumber, Amount(l.UnitCost), Amount(l.Total)])],
            ["", "Total", Qty(v.Lines.Sum(l => l.Quantity)), "", "", Amount(v.Total)],
            v.Notes);
    }

    public static ExportRequest Purchase(PurchaseDto p)
    {
        // Any payment method not listed here prints as "Otro".
        static string Method(PayMethod m) => m switch
        {
            PayMethod.Cash => "Efectivo",
            PayMethod.Transfer => "Transferencia",
            PayMethod.Card => "Tarjeta",
            PayMethod.Advance => "Anticipo",
            _ => "Otro",
        };

        // Cómo se pagó la factura: cada forma, el crédito (y cuándo vence) y el total.
        static string PurchasePaymentLine(PurchaseDto p)
        {
            // A null Payments list is treated as empty, here and in the next step.
            var items = (p.Payments ?? []).Select(x => Method(x.Method) + " " + Money(x.Amount)).ToList();
            // The credit shown is OnAccount minus advance payments. For example, OnAccount 500
            // with an advance of 200 gives a credit of 300. If advances cover all of it, no credit
            // entry is added.
            var onAccount = p.OnAccount - (p.Payments ?? [])
                .Where(x => x.Method == PayMethod.Advance).Sum(x => x.Amount);
            if (onAccount > 0)
                items.Add("Crédito " + Money(onAccount) + (p.DueOn is { } d ? " (vence " + Day(d) + ")" : ""));

            // With no credit and one item, a purchase whose Payments holds exactly one entry reads
            // "De contado · Efectivo". Otherwise, for example when that single item is an advance,
            // it falls through to the general form.
            if (items.Count == 1 && onAccount <= 0)
            {
                var single = p.Payments is { Count: 1 } only ? only[0] : null;
                if (single is { } s) return "De contado · " + Method(s.Method);
            }
            // Reaching this with one item and a positive credit means the only item is the credit
            // entry and nothing was paid up front.
            if (items.Count == 1 && onAccount > 0)
                return "A crédito" + (p.DueOn is { } cd ? " · vence " + Day(cd) : "");
            // With no payments and no credit the text is "De contado". Otherwise items are joined,
            // for example "Pago: Efectivo $200 · Crédito $300 (vence …)".
            return items.Count == 0 ? "De contado" : "Pago: " + string.Join(" · ", items);
        }

        // The header lines that follow may be null: the warehouse line and the corrections line
        // are dropped by Lines when absent.
        var title = "Compra " + p.Number;

        // El documento que el proveedor mandó, el dinero y el estado de las correcciones.
        var header = new[]
        {
            "Proveedor: " + p.SupplierName + (p.SupplierTaxId is null ? "" : " · " + p.SupplierTaxId),
            "Factura del proveedor: " + (string.IsNullOrWhiteSpace(p.InvoiceReference) ? "—" : p.InvoiceReference)
                + (p.InvoiceDate is { } id ? " del " + Day(id) : ""),
            p.Warehouse is null ? null : "Bodega: " + p.Warehouse,
            PurchasePaymentLine(p),
            "Fecha: " + Day(p.OccurredUtc) + " · Registró: " + p.User,
            p.Corrections > 0 && p.CorrectedUtc is { } corrected
                ? $"Modificada {p.Corrections} {(p.Corrections == 1 ? "vez" : "veces")} · última el {Day(corrected)}"
                : null,
            $"Subtotal {Money(p.Subtotal)} · Recargos {Money(p.Charges)} · IVA {Money(p.Tax)}"
                + (p.AdditionalTaxes > 0 ? " · Otros impuestos " + Money(p.AdditionalTaxes) : "")
                + " · Total factura " + Money(p.Total)
                + (p.Retentions > 0 ? " · Retenciones " + Money(p.Retentions) : "")
                + " · Neto a pagar " + Money(p.Payable),
        };

        // Impuestos de la línea: IVA, licores, bebidas azucaradas y ultraprocesados.
        static decimal LineIusTax(PurchaseLineDto l) =>
            l.Tax + l.LiquorTax + l.SugaryDrinkTax + l.UltraProcessedTax;

        // Lines bought by presentation show the pack equivalence. Quantity is divided by Factor
        // and unit cost is multiplied by it, so 24 units at 1000 with Factor 12 show as 2 at
        // 12000. The three totals cells sum the line values, while the header's invoice totals
        // come from the purchase fields.
        return Lines(title, header,
            [
                new("Código"), new("Producto"), new("Cantidad", ExportColumnKind.Number),
                new("Costo unit.", ExportColumnKind.Money),
                new("Desc. %", ExportColumnKind.Number), new("IVA %", ExportColumnKind.Number),
                new("Subtotal", ExportColumnKind.Money), new("Impuestos", ExportColumnKind.Money),
                new("Total", ExportColumnKind.Money),
            ],
            [.. p.Lines.Select(l => (IReadOnlyList<string>)[
                l.Code,
                // Una línea comprada por presentación (caja de 12) trae su equivalencia.
                l.Factor == 1m ? l.Name : $"{l.Name} · {l.Presentation} x {Qty(l.Factor)}",
                Qty(l.Factor == 1m ? l.Quantity : l.Quantity / l.Factor),
                Amount(l.Factor == 1m ? l.UnitCost : l.UnitCost * l.Factor),
                Qty(l.DiscountPercent),
                Qty(l.TaxPercent),
                Amount(l.Total), Amount(LineIusTax(l)), Amount(l.Total + LineIusTax(l))])],
            ["", "Total", "", "", "", "", Amount(p.Lines.Sum(l => l.Total)),
                Amount(p.Lines.Sum(LineIusTax)),
                Amount(p.Lines.Sum(l => l.Total + LineIusTax(l)))],
            p.Notes);
    }

    public static ExportRequest PurchaseReturn(PurchaseReturnDto r)
    {
        // The title prefix comes from the return kind, and the header's label switches between
        // "Concepto" for credit notes and "Motivo".
        var title = Lanverex.UI.Pages.Purchases.PurchaseReturnTexts.Kind(r.Kind) + " " + r.Number;

        // El proveedor, la compra citada, el motivo, quién registró y los totales.
        var header = new[]
        {
            "Proveedor: " + r.SupplierName + (r.SupplierTaxId is null ? "" : " · " + r.SupplierTaxId),
            (r.PurchaseNumber is { } p ? "Compra: " + p : "Sin compra citada")
                + (r.SupplierCreditNote is { } n ? " · Nota crédito del proveedor: " + n : ""),
            r.Warehouse is null ? null : "Bodega: " + r.Warehouse,
            $"{(r.Kind == ReturnKind.CreditNote ? "Concepto" : "Motivo")}: "
                + Lanverex.UI.Pages.Purchases.PurchaseReturnTexts.Why(r)
                + " · " + Lanverex.UI.Pages.Purchases.PurchaseReturnTexts.Settlement(r.Settlement)
                + (r.Reference is { } ref_ ? " " + ref_ : ""),
            $"Fecha: {Day(r.OccurredUtc)} · Registró: {r.User}"
                + (r.AuthorizedBy is { } sup ? " · Autorizó: " + sup : ""),
            "Subtotal " + Money(r.Subtotal)
                + (r.Charges > decimal.Zero ? " · Fletes y recargos " + Money(r.Charges) : "")
                + " · IVA " + Money(r.Tax)
                + (r.AdditionalTaxes > decimal.Zero ? " · Otros impuestos " + Money(r.AdditionalTaxes) : "")
                + (r.Retentions > decimal.Zero ? " · Retenciones " + Money(r.Retentions) : "")
                + " · Valor devuelto " + Money(r.Total),
        };

        // Each line's total is Base plus Tax plus AdditionalTaxes. The totals row instead uses the
        // return's own Subtotal, Tax and AdditionalTaxes, so charges and retentions appear only in
        // the header.
        return Lines(title, header,
            [
                new("Código"), new("Producto"), new("Cantidad", ExportColumnKind.Number),
                new("Lote"), new("Costo unit.", ExportColumnKind.Money),
                new("Subtotal", ExportColumnKind.Money), new("Impuestos", ExportColumnKind.Money),
                new("Total", ExportColumnKind.Money),
            ],
            [.. r.Lines.Select(l => (IReadOnlyList<string>)[
                l.Code, l.Name, Qty(l.Quantity), l.LotNumber, Amount(l.UnitCost),
                Amount(l.Base), Amount(l.Tax + l.AdditionalTaxes), Amount(l.Base + l.Tax + l.AdditionalTaxes)])],
            ["", "Total", Qty(r.Lines.Sum(l => l.Quantity)), "", "",
                Amount(r.Subtotal), Amount(r.Tax + r.AdditionalTaxes),
                Amount(r.Subtotal + r.Tax + r.AdditionalTaxes)],
            r.Notes);
    }

    /// <summary>
    /// Formats amounts with the country format for readable header text, unlike Amount, which is
    /// used for spreadsheet cells.
    /// </summary>
    private static string Money(decimal v) => CountryFormat.Money(v);

    /// <summary>
    /// Unlike the other line builders, this one passes no formatted discount or tax data; rows
    /// carry only quantity and cost.
    /// </summary>
    public static ExportRequest PurchaseOrder(PurchaseOrderDto o)
    {
        var title = "Orden de compra " + o.Number;

        // The expected delivery line is null when there is no date and is dropped by Lines.
        var header = new[]
        {
            "Proveedor: " + o.Supplier,
            "Entregar en: " + o.Warehouse,
            "Fecha: " + Day(o.CreatedUtc),
            o.ExpectedOn is { } d ? "Entrega esperada: " + Day(d) : null,
            "Elaboró: " + o.User,
        };

        // Line totals are computed here as Quantity × UnitCost rounded to two decimals with
        // decimal's default banker's rounding, so 3 × 1.005 = 3.015 rounds to 3.02. The totals
        // cell shows o.Total as given.
        return Lines(title, header,
            [
                new("Código"), new("Producto"), new("Cantidad", ExportColumnKind.Number),
                new("Costo unit.", ExportColumnKind.Money), new("Total", ExportColumnKind.Money),
            ],
            [.. o.Lines.Select(l => (IReadOnlyList<string>)[
                l.Code, l.Name, Qty(l.Quantity), Amount(l.UnitCost), Amount(Math.Round(l.Quantity * l.UnitCost, 2))])],
            ["", "Total", Qty(o.Lines.Sum(l => l.Quantity)), "", Amount(o.Total)],
            o.Notes);
    }

    /// <summary>Un comprobante de un valor único: pago, recibo o deuda.</summary>
    public static ExportRequest Single(string title, IEnumerable<string> header, string concept, decimal amount, string? notes = null)
    {
        // This applies the same blank-entry filtering as Lines, but notes are prefixed "Nota:"
        // instead of "Observaciones:".
        var meta = header.Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h!).ToList();
        if (!string.IsNullOrWhiteSpace(notes)) meta.Add("Nota: " + notes);

        // Produces one row with two columns, and the totals row repeats the same amount.
        return new ExportRequest(ExportFormat.Excel, title,
            [new("Concepto"), new("Valor", ExportColumnKind.Money)],
            [[concept, Amount(amount)]],
            meta,
            ["Total", Amount(amount)]);
    }

    public static ExportRequest ManualDebt(ManualDebtDto d)
    {
        // Any kind other than Receivable is titled and labelled as a debt owed to a supplier.
        var title = (d.Kind == ManualDebtKind.Receivable ? "Deuda de cliente" : "Deuda con proveedor") + " " + d.Number;

        var header = new[]
        {
            (d.Kind == ManualDebtKind.Receivable ? "Cliente" : "Proveedor") + ": " + d.PartyName
                + (d.PartyDocument is null ? "" : " · " + d.PartyDocument),
            "Fecha: " + Day(d.Date) + (d.DueOn is { } due ? " · Vence: " + Day(due) : ""),
            d.Reference is null ? null : "Referencia: " + d.Reference,
            "Registró: " + d.User,
        };

        // The concept text names the ledger the debt was booked in: receivables or payables.
        return Single(title, header, d.Kind == ManualDebtKind.Receivable
            ? "Deuda registrada en cuentas por cobrar" : "Deuda registrada en cuentas por pagar",
            d.Amount, d.Notes);
    }

    public static ExportRequest SupplierPayment(SupplierPaymentDto p)
    {
        // The payment reference, when present, is appended to the method line rather than given
        // its own line.
        var title = "Comprobante de egreso " + p.Number;

        var header = new[]
        {
            "Proveedor: " + p.Supplier,
            "Fecha: " + Day(p.OccurredUtc),
            "Medio: " + p.MethodName + (p.Reference is { } r ? " · ref. " + r : ""),
            "Registró: " + p.User,
        };

        return Single(title, header, "Pago a proveedor", p.Amount, p.Notes);
    }

    /// <summary>
    /// A non-null customer argument replaces r.Customer in the header.
    /// </summary>
    public static ExportRequest Receipt(ReceiptDto r, string? customer = null)
    {
        var title = "Recibo de caja " + r.Number;

        var header = new[]
        {
            "Cliente: " + (customer ?? r.Customer),
            "Fecha: " + Day(r.IssuedUtc),
            "Medio: " + r.MethodName + (r.Reference is { } ref_ ? " · ref. " + ref_ : ""),
            r.Target is null ? null : "Aplicado a: " + r.Target,
            "Recibió: " + r.User,
        };

        // The receipt's Purpose becomes the concept cell, and no notes are passed, so no "Nota:"
        // line is ever added.
        return Single(title, header, r.Purpose, r.Amount);
    }
}
