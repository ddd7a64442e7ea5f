/*
 * Turns a sale into the ordered print lines of a POS ticket: the caller's header, a title block,
 * item rows, totals, payments, an optional tax table, footers, a barcode, and then the caller's
 * footer. Build is the entry point, and PaymentLabel, Money and Qty format the values it prints,
 * with money formatting handed to CountryFormat. The electronic flag is set once at the start. It
 * switches the heading, prefixes each item with its line number and code, and adds an item count,
 * the payment form and the tax table. The returned document also carries a flag for opening the
 * cash drawer.
 */
using System.Collections.Generic;
using System.Linq;
namespace Lanverex.Contracts;

/// <summary>
/// Shared layout for POS documents.
/// </summary>
public static class SaleTicketLayout
{
    public static PrintDocumentDto Build(
        SaleDto sale, IReadOnlyList<PrintLine> header, IReadOnlyList<PrintLine> footer,
        string issuedLocal, bool showTaxBreakdown, bool copy, bool openDrawer,
        string? electronicTitle = null, IReadOnlyList<PrintLine>? electronicFooter = null,
        string? businessFooter = null, string? documentTitle = null)
    {
        // The header is copied, so the caller's list is never modified.
        var lines = new List<PrintLine>(header);
        // Both the sale's electronic kind and a title are needed. If either is missing, the POS
        // heading and sale.Number are used instead.
        bool electronic = sale.ElectronicKind is not null && electronicTitle is not null;
        // The copy marker is added before the title, so a reprint is marked above the document
        // number.
        if (copy)
            lines.Add(new PrintLine(PrintLineKind.Text, "*** COPIA ***", PrintAlign.Center, true));

        if (electronic)
        {
            // electronicTitle cannot be null here because the electronic flag required it, which
            // is why the null-forgiving operator holds. The number shown is sale.ElectronicNumber,
            // not sale.Number.
            lines.Add(new PrintLine(PrintLineKind.Text, electronicTitle!, PrintAlign.Center, true));
            lines.Add(new PrintLine(PrintLineKind.Text, $"No. {sale.ElectronicNumber}", PrintAlign.Center, true));
        }
        else
        {
            // An explicit documentTitle takes precedence. Otherwise SaleType.Sale gets the sale
            // heading and every other type gets the return heading, with the Spanish text passed
            // as the second argument to CountryFormat.Term.
            lines.Add(new PrintLine(PrintLineKind.Text,
                documentTitle ?? (sale.Type == SaleType.Sale ? CountryFormat.Term("documento_pos", "DOCUMENTO POS")
                    : CountryFormat.Term("devolucion_pos", "DEVOLUCIÓN POS")),
                PrintAlign.Center, true));
            lines.Add(new PrintLine(PrintLineKind.Text, $"No. {sale.Number}", PrintAlign.Center, true));
        }
        // This line is printed only when the sale refers to an earlier sale by number.
        if (sale.OriginalNumber is not null)
            lines.Add(new PrintLine(PrintLineKind.Text, $"Sobre venta {sale.OriginalNumber}", PrintAlign.Center));
        // issuedLocal is printed exactly as given, with the register name on the right.
        lines.Add(new PrintLine(PrintLineKind.Columns, issuedLocal, Right: sale.Register));
        lines.Add(new PrintLine(PrintLineKind.Columns, $"Cajero: {sale.Cashier}"));
        if (sale.WaiterName is not null)
            lines.Add(new PrintLine(PrintLineKind.Columns, $"Mesero: {sale.WaiterName}"));
        if (sale.SellerName is not null)
            lines.Add(new PrintLine(PrintLineKind.Columns, $"Vendedor: {sale.SellerName}"));
        lines.Add(new PrintLine(PrintLineKind.Columns, $"Cliente: {sale.CustomerName}",
            Right: CountryFormat.DisplayDocument(sale.CustomerDocument)));
        lines.Add(new PrintLine(PrintLineKind.Separator));
        foreach (var l in sale.Lines)
        {
            // Courtesy items still print their unit price and gross; only the name is tagged.
            var desc = l.IsCourtesy ? $"{l.Name} (CORTESÍA)" : l.Name;
            lines.Add(new PrintLine(PrintLineKind.Text,
                electronic ? $"{l.LineNo}. {l.Code} {desc}" : desc));
            if (!string.IsNullOrEmpty(l.Note))
                lines.Add(new PrintLine(PrintLineKind.Text, $"  {l.Note}"));
            // This row gives the quantity, unit and unit price, with the line gross on the right.
            // For example, 1.5 of the unit at the unit price prints "  1.5 <unit> x <price>".
            lines.Add(new PrintLine(PrintLineKind.Columns,
                $"  {Qty(l.Quantity)} {l.Unit} x {Money(l.UnitPrice)}", Right: Money(l.Gross)));
            if (l.Discount != 0)
                lines.Add(new PrintLine(PrintLineKind.Columns, "  Descuento", Right: $"-{Money(l.Discount)}"));
            if (l.LiquorTax != 0)
                lines.Add(new PrintLine(PrintLineKind.Columns, "  ICL incluido", Right: Money(l.LiquorTax)));
            // The pattern matches only a non-null serial list with at least one entry.
            if (l.Serials is { Count: > 0 } s)
                lines.Add(new PrintLine(PrintLineKind.Text, $"  Serie: {string.Join(", ", s)}"));
        }
        if (sale.SourceDocument is not null)
            lines.Add(new PrintLine(PrintLineKind.Text, $"Origen: {sale.SourceDocument}"));

        lines.Add(new PrintLine(PrintLineKind.Separator));
        if (electronic)
            lines.Add(new PrintLine(PrintLineKind.Columns, $"Total ítems: {sale.Lines.Count}",
                Right: $"Unidades: {Qty(sale.Lines.Sum(l => l.Quantity))}"));
        // Subtotal and discount rows appear only for a discounted sale; otherwise TOTAL stands
        // alone.
        if (sale.Discount != 0)
        {
            lines.Add(new PrintLine(PrintLineKind.Columns, "Subtotal", Right: Money(sale.Gross)));
            lines.Add(new PrintLine(PrintLineKind.Columns, "Descuentos", Right: $"-{Money(sale.Discount)}"));
        }
        lines.Add(new PrintLine(PrintLineKind.Columns, "TOTAL", Bold: true, DoubleSize: true, Right: Money(sale.Total)));
        // The tip is printed beside the total, not inside it. A total of 50000 and a tip of 5000
        // print TOTAL 50000 and TOTAL PAGADO 55000 before formatting.
        if (sale.Tip > 0)
        {
            lines.Add(new PrintLine(PrintLineKind.Columns, "Propina voluntaria", Right: Money(sale.Tip)));
            lines.Add(new PrintLine(PrintLineKind.Columns, "TOTAL PAGADO", Bold: true,
                Right: Money(sale.Total + sale.Tip)));
        }
        // A single customer-credit payment makes the whole sale print as credit, even when other
        // payments are cash.
        if (electronic)
            lines.Add(new PrintLine(PrintLineKind.Columns, "Forma de pago",
                Right: sale.Payments.Any(p => p.Method == PayMethod.CustomerCredit) ? "Crédito" : "Contado"));
        foreach (var p in sale.Payments)
        {
            // Cash rows show the amount tendered rather than the amount applied. A 20000 note on a
            // 15000 sale prints 20000, while Cambio comes separately from sale.Change.
            lines.Add(new PrintLine(PrintLineKind.Columns, PaymentLabel(p),
                Right: Money(p.Method == PayMethod.Cash ? p.Tendered : p.Amount)));
            // An approval code takes precedence. A reference is printed only when there is no
            // approval code and the method is not a card.
            if (p.ApprovalCode is { Length: > 0 })
                lines.Add(new PrintLine(PrintLineKind.Columns, "  Aprobación", Right: p.ApprovalCode));
            else if (p is { Reference.Length: > 0, Method: not PayMethod.Card })
                lines.Add(new PrintLine(PrintLineKind.Columns, "  Referencia", Right: p.Reference));
        }
        if (sale.Change > 0)
            lines.Add(new PrintLine(PrintLineKind.Columns, "Cambio", Bold: true, Right: Money(sale.Change)));

        if (showTaxBreakdown || electronic)
        {
            lines.Add(new PrintLine(PrintLineKind.Separator));
            lines.Add(new PrintLine(PrintLineKind.Columns, "Impuesto", Right: "Base / Valor"));
            // Rows are grouped by code and rate together, so one tax code at two rates prints two
            // rows.
            foreach (var g in sale.Lines.GroupBy(l => (l.TaxCode, l.TaxPercent)))
                lines.Add(new PrintLine(PrintLineKind.Columns,
                    $"{g.Key.TaxCode} {g.Key.TaxPercent:0.##}%",
                    Right: $"{Money(g.Sum(l => l.Base))} / {Money(g.Sum(l => l.Tax))}"));
        }
        if (sale.LiquorTax != 0)
        {
            // The tax block already starts with a separator, so one is added here only when that
            // block was skipped.
            if (!showTaxBreakdown && !electronic) lines.Add(new PrintLine(PrintLineKind.Separator));
            lines.Add(new PrintLine(PrintLineKind.Columns, "ICL licores", Right: Money(sale.LiquorTax)));
        }
        lines.Add(new PrintLine(PrintLineKind.Separator));
        // A supplied electronic footer replaces the "not an electronic invoice" notice whether or
        // not the electronic flag is set.
        if (electronicFooter is not null)
            lines.AddRange(electronicFooter);
        else
            lines.Add(new PrintLine(PrintLineKind.Text,
                $"Documento POS. No es factura electrónica.", PrintAlign.Center));
        // The business footer is split on newlines and each piece is trimmed at the end, which
        // also removes the carriage return left by CRLF text.
        if (businessFooter is not null)
            foreach (var l in businessFooter.Split('\n'))
                lines.Add(new PrintLine(PrintLineKind.Text, l.TrimEnd(), PrintAlign.Center));
        // The barcode always carries sale.Number, even when the heading shows the electronic
        // number.
        lines.Add(new PrintLine(PrintLineKind.Barcode, sale.Number, PrintAlign.Center));
        // The caller's footer comes after the barcode, so it ends the ticket.
        lines.AddRange(footer);

        // The drawer opens only when the caller asks for it and at least one payment is cash, so a
        // card-only sale never opens it even with openDrawer set.
        return new PrintDocumentDto(sale.Number, lines,
            openDrawer && sale.Payments.Any(p => p.Method == PayMethod.Cash));
    }

    /// <summary>
    /// When CardLast4 is null the masked digits are omitted and Trim removes the leftover space, so
    /// brand X with 1234 gives "Tarjeta X ****1234". Methods other than cash and card use
    /// MethodName, or the enum name when MethodName is null.
    /// </summary>
    public static string PaymentLabel(SalePaymentDto p) => p.Method switch
    {
        PayMethod.Cash => "Efectivo",
        PayMethod.Card => $"Tarjeta {p.CardBrand} {(p.CardLast4 is null ? "" : "****" + p.CardLast4)}".Trim(),
        _ => p.MethodName ?? p.Method.ToString(),
    };

    /// <summary>
    /// Every amount on the ticket goes through CountryFormat.Money, so one change there alters all
    /// printed money.
    /// </summary>
    public static string Money(decimal value) => CountryFormat.Money(value);

    /// <summary>
    /// Whole quantities print with no decimals and others with up to three, e.g. 2 gives "2", 1.5
    /// gives "1.5" and 0.1234 gives "0.123".
    /// </summary>
    public static string Qty(decimal q) => q == decimal.Truncate(q) ? q.ToString("0") : q.ToString("0.###");
}
