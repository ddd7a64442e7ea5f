/*
 * Builds the two fixed print layouts for a sale document and the typed schema that feeds them: a
 * roll ticket sized by paper width, and a Letter page. Ticket and Page each start from a
 * LayoutBuilder and add header bands. They then add Detail, ListHeader and ListFooter bands for
 * the Lineas, Pagos and Impuestos lists, add a fiscal footer block, and finish with Build. Every
 * placeholder and every "when" condition in those bands names a field that Schema defines from a
 * SalePrint, so a renamed field must change on both sides. The Impuestos list comes from Taxes,
 * which groups the sale lines by tax code and percent and sums their Base and Tax.
 */
using Lanverex.Contracts;

namespace Lanverex.Reporting;

/// <summary>
/// The plantilla fija de documentos de venta: ticket y página, con columnas, cajas,
/// código de barras y el bloque fiscal electrónico (QR, CUFE, resolución, ambiente),
/// con los datos fiscales del documento.
/// </summary>
public static class SaleDocument
{
    /// <summary>Impuestos agrupados por tarifa, para el cuadro de impuestos.</summary>
    private static IEnumerable<SaleTaxRow> Taxes(SaleDto sale) =>
        sale.Lines.GroupBy(l => (l.TaxCode, l.TaxPercent)).Select(g => new SaleTaxRow(
            g.Key.TaxCode, g.Key.TaxPercent, g.Sum(l => l.Base), g.Sum(l => l.Tax)));

    // ---- Plantillas fijas ------------------------------------------------------------

    /// <summary>
    /// El ticket térmico: encabezado del negocio, datos de la venta, productos
    /// en el formato "código descripción" con cantidad y precio a la derecha, pagos, impuestos
    /// y el bloque fiscal cuando la venta es electrónica.
    /// </summary>
    public static ReportLayout Ticket(int paperMm)
    {
        // The roll builder supplies the printable Width and base FontSize for this paper width.
        // Every x position and size below is derived from those two values rather than fixed in
        // millimetres.
        var l = LayoutBuilder.Roll(paperMm);
        // Larger font used only for the TOTAL pair. With a base FontSize of 8, TOTAL prints at 11.
        var grande = l.FontSize + 3;
        // All cell positions are fractions of w. For example, with w = 72 a 0.6/0.4 split gives
        // cells at 0–43.2 and 43.2–72.
        var w = l.Width;

        // The shared business header is added before any sale band, so it comes ahead of the copy
        // mark and the title.
        DocumentHeaders.RollHeader(l);
        // EsCopia is the schema Bool taken from x.Copy. The Copia text is "*** COPIA ***" only in
        // that case and null otherwise.
        l.Band(ReportBandKind.PageHeader, when: "EsCopia")
            .Text("{Copia}", bold: true, align: ReportTextAlign.Center);
        // Title and number come straight from x.Title and x.Number. The internal sale number is
        // printed separately, as the barcode at the foot.
        l.Band(ReportBandKind.PageHeader)
            .Text("{Titulo}", bold: true, align: ReportTextAlign.Center)
            .Text("No. {Numero}", bold: true, align: ReportTextAlign.Center);
        // VentaOriginal is "Sobre venta N" only when Sale.OriginalNumber has a value, so this line
        // appears only on documents tied to an earlier sale.
        l.Band(ReportBandKind.PageHeader, when: "VentaOriginal")
            .Field("VentaOriginal", align: ReportTextAlign.Center);
        // Both cells pass null text and a field name, so they print the Fecha and Caja values
        // bare. Fecha is the issue time converted with x.Frame.Local.
        l.Band(ReportBandKind.PageHeader)
            .Cells([new Cell(0, w * 0.6, null, "Fecha", align: ReportTextAlign.Left),
                    new Cell(w * 0.6, w * 0.4, null, "Caja", align: ReportTextAlign.Right)])
            .Text("Cajero: {Cajero}");
        // Mesero and Vendedor are each gated on their own field, filled from Sale.WaiterName and
        // Sale.SellerName.
        l.Band(ReportBandKind.PageHeader, when: "Mesero").Text("Mesero: {Mesero}");
        l.Band(ReportBandKind.PageHeader, when: "Vendedor").Text("Vendedor: {Vendedor}");
        // The Cliente cell may grow so a long name can wrap within its 60% column. The document
        // number comes from CountryFormat.DisplayDocument.
        l.Band(ReportBandKind.PageHeader)
            .Cells([new Cell(0, w * 0.6, "Cliente: {Cliente}", grow: true, align: ReportTextAlign.Left),
                    new Cell(w * 0.6, w * 0.4, null, "ClienteDocumento",
                             align: ReportTextAlign.Right)])
            .Separator();

        // Línea: código (en la electrónica) y descripción arriba; cantidad × precio a la
        // izquierda y el valor antes de descuento a la derecha.
        l.Band(ReportBandKind.Detail, "Lineas", "EsElectronica")
            .Text("{Item}. {Codigo} {Producto}");
        // This band and the EsElectronica band above use opposite conditions, so each line prints
        // one description form. The non-electronic ticket shows only the product name, which gets
        // " (CORTESÍA)" appended for courtesy lines.
        l.Band(ReportBandKind.Detail, "Lineas", "!EsElectronica")
            .Field("Producto");
        // Nota and Series are extra indented rows that show only when the line's field is present.
        l.Band(ReportBandKind.Detail, "Lineas", "Nota").Text("  {Nota}");
        // CantidadPrecio is built in the schema as quantity, unit and unit price joined with " x
        // ", formatted by SaleTicketLayout. Bruto, the value before discount, sits right-aligned
        // in the last 40%.
        l.Band(ReportBandKind.Detail, "Lineas")
            .Cells([new Cell(0, w * 0.6, "  {CantidadPrecio}", align: ReportTextAlign.Left),
                    new Cell(w * 0.6, w * 0.4, null, "Bruto", align: ReportTextAlign.Right)]);
        // The discount row prints the Descuento value behind a literal minus sign.
        l.Band(ReportBandKind.Detail, "Lineas", "Descuento")
            .Pair("  Descuento", "-{Descuento}");
        // Per-line liquor tax, shown as "ICL incluido" because it is already part of the line
        // value.
        l.Band(ReportBandKind.Detail, "Lineas", "ICL")
            .Pair("  ICL incluido", "{ICL}");
        // Series is "Serie: " followed by the serials joined with ", ", or null when the list is
        // null or empty.
        l.Band(ReportBandKind.Detail, "Lineas", "Series").Text("  {Series}");

        // Bloque de cierre: conteos, totales y pagos.
        l.Band(ReportBandKind.ListFooter, "Lineas").Separator();
        // Origen is the sale's SourceDocument, for example the order or quote the sale came from.
        l.Band(ReportBandKind.ListFooter, "Lineas", "Origen").Text("Origen: {Origen}");
        // The item and unit counts appear only on electronic tickets. TotalItems is the number of
        // lines; Unidades is the sum of their quantities.
        l.Band(ReportBandKind.ListFooter, "Lineas", "EsElectronica")
            .Pair("Total ítems: {TotalItems}", "Unidades: {Unidades}", rightShare: 0.42);
        // Subtotal (Sale.Gross) and Descuentos print only under the Descuento condition, so a sale
        // with no discount goes straight to TOTAL.
        l.Band(ReportBandKind.ListFooter, "Lineas", "Descuento")
            .Pair("Subtotal", "{Subtotal}", rightShare: 0.42)
            .Pair("Descuentos", "-{Descuento}", rightShare: 0.42);
        // TOTAL gets a wider right share (0.55 against 0.42 elsewhere) and the larger font, so the
        // amount has room at the bigger size.
        l.Band(ReportBandKind.ListFooter, "Lineas")
            .Pair("TOTAL", "{Total}", bold: true, size: grande, rightShare: 0.55);
        // TotalPagado is Total + Tip in the schema. For example, Total 50,000 with Propina 5,000
        // prints TOTAL PAGADO 55,000.
        l.Band(ReportBandKind.ListFooter, "Lineas", "Propina")
            .Pair("Propina voluntaria", "{Propina}", rightShare: 0.42)
            .Pair("TOTAL PAGADO", "{TotalPagado}", bold: true, rightShare: 0.42);
        // FormaPago is "Crédito" when any payment uses PayMethod.CustomerCredit, otherwise
        // "Contado".
        l.Band(ReportBandKind.ListFooter, "Lineas", "EsElectronica")
            .Pair("Forma de pago", "{FormaPago}", rightShare: 0.42);

        // For cash payments Valor is the amount tendered, not the amount applied. A 100,000 cash
        // note on an 82,000 sale shows 100,000 here, and the change appears in the Cambio footer.
        l.Band(ReportBandKind.Detail, "Pagos")
            .Pair("{Medio}", "{Valor}", rightShare: 0.42);
        // The label is empty and the right share is 0.7, so the approval text sits under the
        // amount. Aprobacion prefers ApprovalCode, falls back to Reference except for card
        // payments, and is null otherwise.
        l.Band(ReportBandKind.Detail, "Pagos", "Aprobacion")
            .Pair("", "{Aprobacion}", rightShare: 0.7);
        // Sale-level Change, added once after all payment rows.
        l.Band(ReportBandKind.ListFooter, "Pagos", "Cambio")
            .Pair("Cambio", "{Cambio}", bold: true, rightShare: 0.42);

        // Both the header and the detail band carry the MostrarImpuestos condition, so the tax
        // table shows or hides as a whole. It is true when Frame.ShowTaxBreakdown is set or the
        // document is electronic.
        l.Band(ReportBandKind.ListHeader, "Impuestos", "MostrarImpuestos")
            .Separator()
            .Pair("Impuesto", "Base / Valor");
        // Each row is one group from Taxes, labelled "code percent%" with the percent formatted as
        // 0.##, so 19.00 prints as 19%.
        l.Band(ReportBandKind.Detail, "Impuestos", "MostrarImpuestos")
            .Pair("{Impuesto}", "{Base} / {Valor}", rightShare: 0.6);

        // Sale-level liquor tax total in the page footer, separate from the per-line ICL rows.
        l.Band(ReportBandKind.PageFooter, when: "ICL")
            .Pair("ICL licores", "{ICL}", rightShare: 0.42);
        // An unconditional separator opens the fiscal block.
        l.Band(ReportBandKind.PageFooter)
            .Separator();

        // Bloque fiscal: aviso de ambiente, número de ambos sistemas, CUFE con QR y
        // resolución de la factura electrónica, o la leyenda del documento POS.
        l.Band(ReportBandKind.PageFooter, when: "NumeroFiscal")
            .Field("NumeroFiscal", bold: true, align: ReportTextAlign.Center);
        // NumeroControl is "N.º de control X" built from Fiscal.ControlNumber, or null when there
        // is none.
        l.Band(ReportBandKind.PageFooter, when: "NumeroControl")
            .Field("NumeroControl", bold: true, align: ReportTextAlign.Center);
        // Resolution text prints one point smaller than the base font.
        l.Band(ReportBandKind.PageFooter, when: "Resolucion")
            .Field("Resolucion", size: l.FontSize - 1, align: ReportTextAlign.Center);
        // The test-environment warning is non-null only when Fiscal.TestEnvironment is exactly
        // true. A null Fiscal or false leaves it out.
        l.Band(ReportBandKind.PageFooter, when: "AmbientePruebas")
            .Field("AmbientePruebas", bold: true, align: ReportTextAlign.Center);
        // The label word (Fiscal.CodeLabel) prints bold on its own row, followed by the code at
        // 1.5 points below the base font.
        l.Band(ReportBandKind.PageFooter, when: "Cufe")
            .Text("{EtiquetaCufe}:", bold: true, align: ReportTextAlign.Center)
            .Field("Cufe", size: l.FontSize - 1.5, align: ReportTextAlign.Center);
        // The QR side is 32 on paper of 58 mm or less and 40 otherwise. An 80 mm roll gets 40.
        l.Band(ReportBandKind.PageFooter, when: "QR")
            .Qr("QR", paperMm <= 58 ? 32 : 40);
        // StatusNote comes from Fiscal, so like every Fiscal field it is null when the sale has no
        // fiscal data.
        l.Band(ReportBandKind.PageFooter, when: "EstadoElectronico")
            .Field("EstadoElectronico", align: ReportTextAlign.Center);
        // The provider line has its own condition inside the SoftwareFactura band, so it only
        // prints when the software line does and a provider is set.
        l.Band(ReportBandKind.PageFooter, when: "SoftwareFactura")
            .Field("SoftwareFactura", size: l.FontSize - 1, align: ReportTextAlign.Center)
            .Field("ProveedorTecnologico", size: l.FontSize - 1, align: ReportTextAlign.Center,
                   when: "ProveedorTecnologico");
        // Printer note taken from Fiscal.PrinterNote.
        l.Band(ReportBandKind.PageFooter, when: "Imprenta")
            .Field("Imprenta", size: l.FontSize - 1, align: ReportTextAlign.Center);
        // LeyendaPOS is non-null only when x.Fiscal is null. It therefore never shares a ticket
        // with the Fiscal-derived lines above, which are all null in that case.
        l.Band(ReportBandKind.PageFooter, when: "LeyendaPOS")
            .Field("LeyendaPOS", align: ReportTextAlign.Center);
        l.Band(ReportBandKind.PageFooter, when: "PieNegocio")
            .Field("PieNegocio", align: ReportTextAlign.Center);
        // The barcode encodes NumeroInterno (Sale.Number) on every ticket. Its width is capped at
        // 56, so w = 48 gives 48 and w = 72 gives 56.
        l.Band(ReportBandKind.PageFooter)
            .Barcode("NumeroInterno", height: 10, width: Math.Min(w, 56));
        // The shared roll footer is added last, after the sale's own footer bands.
        DocumentHeaders.RollFooter(l);

        // Build is called only after every band has been added.
        return l.Build();
    }

    /// <summary>
    /// La factura en página: ticket ensanchado para impresora láser o guardado como
    /// PDF, con la columna de impuesto por línea, y el QR del contenido.
    /// </summary>
    public static ReportLayout Page()
    {
        // The page layout uses a fixed Letter size, so w here is the Letter printable width.
        var l = LayoutBuilder.Page(ReportPageSize.Letter);
        var w = l.Width;

        // The shared page header takes the title and number placeholders in place of the ticket's
        // centred title band.
        DocumentHeaders.PageHeader(l, "{Titulo}", "No. {Numero}");
        // On the page the copy mark is right-aligned beside the header instead of centred.
        l.Band(ReportBandKind.PageHeader, when: "EsCopia")
            .Text("{Copia}", bold: true, align: ReportTextAlign.Right);
        // Three header rows share a 62/38 split. Only the Cliente cell grows, so a long name wraps
        // without moving the right column.
        l.Band(ReportBandKind.PageHeader)
            .Space(2)
            .Cells([new Cell(0, w * 0.62, "Cliente: {Cliente}", bold: true, grow: true, align: ReportTextAlign.Left),
                    new Cell(w * 0.62, w * 0.38, "Fecha: {Fecha}", align: ReportTextAlign.Right)])
            .Cells([new Cell(0, w * 0.62, "Documento: {ClienteDocumento}", align: ReportTextAlign.Left),
                    new Cell(w * 0.62, w * 0.38, "Caja: {Caja}", align: ReportTextAlign.Right)])
            .Cells([new Cell(0, w * 0.62, "Forma de pago: {FormaPago}", align: ReportTextAlign.Left),
                    new Cell(w * 0.62, w * 0.38, "Cajero: {Cajero}", align: ReportTextAlign.Right)]);
        // Combines the "Sobre venta N" text with Sale.Reason. The band is gated on VentaOriginal
        // only, so a reason without an original number does not print.
        l.Band(ReportBandKind.PageHeader, when: "VentaOriginal").Text("{VentaOriginal}. {Motivo}");
        l.Band(ReportBandKind.PageHeader, when: "Vendedor").Text("Vendedor: {Vendedor}");
        l.Band(ReportBandKind.PageHeader, when: "Origen").Text("Origen: {Origen}");

        // The header and detail rows both call Columns with the same w, so titles and values share
        // identical x positions. Only the header flag differs.
        l.Band(ReportBandKind.ListHeader, "Lineas")
            .Space(2)
            .Cells(Columns(w, true))
            .Separator(1);
        l.Band(ReportBandKind.Detail, "Lineas")
            .Cells(Columns(w, false));
        // Current is read right after the Lineas detail band is added. Keep this line directly
        // after that call so the alternating shading stays with the product rows.
        l.Current.AlternateBackground = "#f2f5fa";
        // Notes and serials print at size 8 under the line, indented by spaces instead of by a
        // cell offset.
        l.Band(ReportBandKind.Detail, "Lineas", "Nota")
            .Text("    {Nota}", size: 8);
        l.Band(ReportBandKind.Detail, "Lineas", "Series")
            .Text("    {Series}", size: 8);

        // The counts cell ends at 0.5 w and the totals labels start at 0.62 w. The gap keeps a
        // long count text from running into "Subtotal".
        l.Band(ReportBandKind.ListFooter, "Lineas")
            .Separator(1.5)
            .Cells([new Cell(0, w * 0.5, "Total ítems: {TotalItems} · Unidades: {Unidades}",
                            align: ReportTextAlign.Left),
                    new Cell(w * 0.62, w * 0.2, "Subtotal",
                             align: ReportTextAlign.Left),
                    new Cell(w * 0.82, w * 0.18, null, "Subtotal",
                             align: ReportTextAlign.Right)]);
        // Every totals row uses the same two columns: the label at 0.62–0.82 w and the amount
        // right-aligned at 0.82–1.0 w.
        l.Band(ReportBandKind.ListFooter, "Lineas", "Descuento")
            .Cells([new Cell(w * 0.62, w * 0.2, "Descuentos",
                             align: ReportTextAlign.Left),
                    new Cell(w * 0.82, w * 0.18, "-{Descuento}",
                             align: ReportTextAlign.Right)]);
        // Base and Impuestos print unconditionally, from Sale.Base and Sale.Tax.
        l.Band(ReportBandKind.ListFooter, "Lineas")
            .Cells([new Cell(w * 0.62, w * 0.2, "Base",
                             align: ReportTextAlign.Left),
                    new Cell(w * 0.82, w * 0.18, null, "Base",
                             align: ReportTextAlign.Right)])
            .Cells([new Cell(w * 0.62, w * 0.2, "Impuestos",
                             align: ReportTextAlign.Left),
                    new Cell(w * 0.82, w * 0.18, null, "Impuesto",
                             align: ReportTextAlign.Right)]);
        // The sale-level ICL row shows only under the ICL condition.
        l.Band(ReportBandKind.ListFooter, "Lineas", "ICL")
            .Cells([new Cell(w * 0.62, w * 0.2, "ICL licores",
                             align: ReportTextAlign.Left),
                    new Cell(w * 0.82, w * 0.18, null, "ICL",
                             align: ReportTextAlign.Right)]);
        // TOTAL uses a fixed size of 12 on the page, rather than the FontSize + 3 used on the
        // ticket.
        l.Band(ReportBandKind.ListFooter, "Lineas")
            .Cells([new Cell(w * 0.62, w * 0.2, "TOTAL",
                             bold: true, size: 12, align: ReportTextAlign.Left),
                    new Cell(w * 0.82, w * 0.18, null, "Total",
                             bold: true, size: 12, align: ReportTextAlign.Right)]);
        // Propina and Total pagado appear together under the Propina condition. Total pagado is
        // Total + Tip, as on the ticket.
        l.Band(ReportBandKind.ListFooter, "Lineas", "Propina")
            .Cells([new Cell(w * 0.62, w * 0.2, "Propina voluntaria",
                             align: ReportTextAlign.Left),
                    new Cell(w * 0.82, w * 0.18, null, "Propina",
                             align: ReportTextAlign.Right)])
            .Cells([new Cell(w * 0.62, w * 0.2, "Total pagado",
                             bold: true, align: ReportTextAlign.Left),
                    new Cell(w * 0.82, w * 0.18, null, "TotalPagado",
                             bold: true, align: ReportTextAlign.Right)]);

        // The Pagos title is a ListHeader, so it belongs to the payments list rather than to the
        // footer.
        l.Band(ReportBandKind.ListHeader, "Pagos")
            .Space(2)
            .Text("Pagos", bold: true);
        // Payments use three columns: Medio at 0–0.4 w, Valor at 0.4–0.6 w, and Aprobacion from
        // 0.62 w to the right edge.
        l.Band(ReportBandKind.Detail, "Pagos")
            .Cells([new Cell(0, w * 0.4, null, "Medio", align: ReportTextAlign.Left),
                    new Cell(w * 0.4, w * 0.2, null, "Valor", align: ReportTextAlign.Right),
                    new Cell(w * 0.62, w * 0.38, null, "Aprobacion", align: ReportTextAlign.Left)]);

        // Unlike the ticket, the page's tax table has no MostrarImpuestos condition on its header
        // or detail band.
        l.Band(ReportBandKind.ListHeader, "Impuestos")
            .Space(2)
            .Cells([new Cell(0, w * 0.4, "Impuesto",
                             bold: true, align: ReportTextAlign.Left),
                    new Cell(w * 0.4, w * 0.2, "Base",
                             bold: true, align: ReportTextAlign.Right),
                    new Cell(w * 0.6, w * 0.2, "Valor",
                             bold: true, align: ReportTextAlign.Right)]);
        // The detail cells reuse the header's x and widths (0, 0.4, 0.6) so the values line up
        // under Impuesto, Base and Valor.
        l.Band(ReportBandKind.Detail, "Impuestos")
            .Cells([new Cell(0, w * 0.4, null, "Impuesto",
                             align: ReportTextAlign.Left),
                    new Cell(w * 0.4, w * 0.2, null, "Base",
                             align: ReportTextAlign.Right),
                    new Cell(w * 0.6, w * 0.2, null, "Valor",
                             align: ReportTextAlign.Right)]);

        // Bloque fiscal al pie. Con QR, el QR va a la izquierda y la resolución, el CUFE
        // y el fabricante del software a la derecha; sin QR, los avisos uno bajo otro.
        l.Band(ReportBandKind.PageFooter)
            .Space(3)
            .Separator(1);
        // Absolute elements place the 30×30 QR at x 0 and the text column from x 34 to the right
        // edge. The text rows sit at y 1, 12, 21 and 26. Fiscal fields not listed here, such as
        // EstadoElectronico and NumeroFiscal, print only in the no-QR band below.
        l.Band(ReportBandKind.PageFooter, when: "QR")
            .Element(new ReportElement { Kind = ReportElementKind.QrCode, Field = "QR",
                X = 0, Y = 1, Width = 30, Height = 30 })
            .Element(new ReportElement { Kind = ReportElementKind.Text,
                Text = "{EtiquetaCufe}: {Cufe}", X = 34, Y = 1, Width = w - 34, Height = 10,
                FontSize = 8, WordWrap = true, CanGrow = true })
            .Element(new ReportElement { Kind = ReportElementKind.Field, Field = "Resolucion",
                X = 34, Y = 12, Width = w - 34, Height = 8, FontSize = 8,
                WordWrap = true, CanGrow = true })
            .Element(new ReportElement { Kind = ReportElementKind.Field, Field = "AmbientePruebas",
                X = 34, Y = 21, Width = w - 34, Height = 5, FontSize = 8, Bold = true })
            .Element(new ReportElement { Kind = ReportElementKind.Text,
                Text = "{SoftwareFactura} {ProveedorTecnologico}", X = 34, Y = 26, Width = w - 34, Height = 5,
                FontSize = 7.5, WordWrap = true, CanGrow = true }, newRow: true);
        // When there is no QR, each notice carries its own condition, so only the fields with
        // values stack one under another.
        l.Band(ReportBandKind.PageFooter, when: "!QR")
            .Field("Resolucion", size: 8, when: "Resolucion")
            .Field("AmbientePruebas", bold: true, when: "AmbientePruebas")
            .Field("EstadoElectronico", when: "EstadoElectronico")
            .Field("NumeroFiscal", bold: true, when: "NumeroFiscal")
            .Field("NumeroControl", bold: true, when: "NumeroControl")
            .Field("Imprenta", size: 8, when: "Imprenta")
            .Field("LeyendaPOS", when: "LeyendaPOS");
        // The business footer is gated on PieNegocio and separated from the fiscal block by a
        // small space.
        l.Band(ReportBandKind.PageFooter, when: "PieNegocio")
            .Space(2)
            .Field("PieNegocio", align: ReportTextAlign.Center);
        // The shared page footer is added after all sale bands, just before Build.
        DocumentHeaders.PageFooter(l);

        return l.Build();
    }

    /// <summary>
    /// The seven column widths add up to exactly w. Each x is the previous x plus its width: 0,
    /// 0.12, 0.48, 0.56, 0.69, 0.79, 0.87, ending at 1.0.
    /// </summary>
    private static Cell[] Columns(double w, bool header) =>
    [
        ColumnCell(0,           w * 0.12, "Código|Codigo",   header, ReportTextAlign.Left),
        ColumnCell(w * 0.12,    w * 0.36, "Producto|Producto",header, ReportTextAlign.Left, grow: true),
        ColumnCell(w * 0.48,    w * 0.08, "Cant.|Cantidad",   header, ReportTextAlign.Right),
        ColumnCell(w * 0.56,    w * 0.13, "Precio|Precio",    header, ReportTextAlign.Right),
        ColumnCell(w * 0.69,    w * 0.10, "Desc.|Descuento",  header, ReportTextAlign.Right),
        ColumnCell(w * 0.79,    w * 0.08, "Imp.|Tarifa",      header, ReportTextAlign.Right),
        ColumnCell(w * 0.87,    w * 0.13, "Total|Total",      header, ReportTextAlign.Right)
    ];

    /// <summary>
    /// Celda de una columna: "título|campo". En el encabezado muestra el título en negrita;
    /// en el detalle, el campo.
    /// </summary>
    internal static Cell ColumnCell(double x, double width, string what, bool header,
                                    ReportTextAlign align = ReportTextAlign.Left, bool grow = false)
    {
        // The spec must contain a '|'. For "Cant.|Cantidad", parts[0] "Cant." is the header title
        // and parts[1] "Cantidad" is the detail field. Without a '|', parts[1] does not exist and
        // the detail branch throws.
        var parts = what.Split('|');
        // Header cells get the title as literal bold text. Detail cells get the field name and no
        // text. Both use size 8.5, and grow is applied only to detail cells.
        return header
            ? new Cell(x, width, parts[0], null, align, bold: true, size: 8.5)
            : new Cell(x, width, null, parts[1], align, size: 8.5, grow: grow);
    }

    // ---- Campos tipados ---------------------------------------------------------------

    /// <summary>
    /// El documento de venta como modelo tipado.
    /// </summary>
    public static DocumentSchema<SalePrint> Schema { get; } = new DocumentSchema<SalePrint>()
        .Frame(x => x.Frame)
        .Text("Titulo", "Título del documento", x => x.Title)
        .Text("Numero", "Número", x => x.Number)
        .Text("NumeroInterno", "Número interno de la venta", x => x.Sale.Number)
        .Bool("EsElectronica", "Es documento electrónico", x => x.Electronic)
        .Bool("EsDevolucion", "Es devolución", x => x.Sale.Type != SaleType.Sale)
        .Bool("EsCopia", "Es copia (reimpresión)", x => x.Copy)
        .Text("Copia", "Marca de copia", x => x.Copy ? "*** COPIA ***" : null)
        .Text("VentaOriginal", "Venta que se devuelve", x =>
            x.Sale.OriginalNumber is { } o ? $"Sobre venta {o}" : null)
        .Text("Motivo", "Motivo de la devolución", x => x.Sale.Reason)
        .DateTime("Fecha", "Fecha y hora", x => x.Frame.Local(x.Sale.IssuedUtc))
        .Text("Caja", "Caja", x => x.Sale.Register)
        .Text("Cajero", "Cajero", x => x.Sale.Cashier)
        .Text("Mesero", "Mesero", x => x.Sale.WaiterName)
        .Text("Vendedor", "Vendedor", x => x.Sale.SellerName)
        .Text("Cliente", "Cliente", x => x.Sale.CustomerName)
        .Text("ClienteDocumento", "Documento del cliente", x => CountryFormat.DisplayDocument(x.Sale.CustomerDocument))
        .Text("Origen", "Documento de origen (pedido, cotización)", x => x.Sale.SourceDocument)
        .Money("Subtotal", "Subtotal (antes de descuentos)", x => x.Sale.Gross)
        .Money("Descuento", "Descuentos", x => x.Sale.Discount)
        .Money("Base", "Base gravable", x => x.Sale.Base)
        .Money("Impuesto", "Impuestos", x => x.Sale.Tax)
        .Money("ICL", "Impuesto al consumo de licores (ICL)", x => x.Sale.LiquorTax)
        .Money("Total", "Total", x => x.Sale.Total)
        .Money("Propina", "Propina voluntaria", x => x.Sale.Tip)
        .Money("TotalPagado", "Total pagado (con propina)", x => x.Sale.Total + x.Sale.Tip)
        .Money("Cambio", "Cambio", x => x.Sale.Change)
        .Text("FormaPago", "Forma de pago (contado o crédito)", x => x.Sale.Payments.Any(p => p.Method == PayMethod.CustomerCredit) ? "Crédito" : "Contado")
        .Number("TotalItems", "Total de ítems", x => x.Sale.Lines.Count)
        .Number("Unidades", "Total de unidades", x => x.Sale.Lines.Sum(l => l.Quantity))
        .Money("IGTF", "IGTF", x => x.Sale.IgtfAmount)
        .Text("MonedaReferencia", "Moneda de referencia", x => x.Sale.ReferenceCurrency)
        .Field("TotalReferencia", "Total en moneda de referencia", ReportFieldType.Money,
               x => x.Sale.ReferenceCurrency is null ? null : x.Sale.ReferenceTotal)
        .Text("Resolucion", "Resolución DIAN", x => x.Fiscal?.Resolution)
        .Text("AmbientePruebas", "Aviso de ambiente de pruebas", x =>
            x.Fiscal?.TestEnvironment == true ? "AMBIENTE DE PRUEBAS - SIN VALIDEZ FISCAL" : null)
        .Text("EtiquetaCufe", "CUFE o CUDE (la palabra)", x => x.Fiscal?.CodeLabel)
        .Text("Cufe", "CUFE / CUDE", x => x.Fiscal?.Code)
        .Text("QR", "Contenido del código QR", x => x.Fiscal?.Qr)
        .Text("EstadoElectronico", "Aviso de transmisión pendiente", x => x.Fiscal?.StatusNote)
        .Text("SoftwareFactura", "Software y fabricante (factura electrónica)", x => x.Fiscal?.Software)
        .Text("ProveedorTecnologico", "Proveedor tecnológico", x => x.Fiscal?.Provider)
        .Text("NumeroFiscal", "Factura N.º (Venezuela)", x => x.Fiscal?.FiscalNumberLine)
        .Text("NumeroControl", "N.º de control (Venezuela)", x =>
            x.Fiscal?.ControlNumber is { } control ? $"N.º de control {control}" : null)
        .Text("Imprenta", "Imprenta autorizada (Venezuela)", x => x.Fiscal?.PrinterNote)
        .Text("LeyendaPOS", "Leyenda del documento POS", x =>
            x.Fiscal is not null ? null : "Documento POS. No es factura electrónica.")
        .Bool("MostrarImpuestos", "Mostrar el resumen de impuestos", x =>
            x.Frame.ShowTaxBreakdown || x.Electronic)

        .List("Lineas", "Productos", x => x.Sale.Lines, l => l
            .Number("Item", "N.º de línea", i => i.LineNo)
            .Text("Codigo", "Código", i => i.Code)
            .Text("Producto", "Producto", i => i.IsCourtesy ? $"{i.Name} (CORTESÍA)" : i.Name)
            .Text("Nota", "Nota de la línea", i => i.Note)
            .Number("Cantidad", "Cantidad", i => i.Quantity)
            .Text("Unidad", "Unidad", i => i.Unit)
            .Money("Precio", "Precio unitario", i => i.UnitPrice)
            .Money("Bruto", "Valor antes de descuento", i => i.Gross)
            .Money("Descuento", "Descuento", i => i.Discount)
            .Money("Base", "Base", i => i.Base)
            .Money("Impuesto", "Impuesto", i => i.Tax)
            .Money("ICL", "ICL incluido", i => i.LiquorTax)
            .Money("Total", "Total de la línea", i => i.Total)
            .Text("Tarifa", "Impuesto y tarifa", i => $"{i.TaxCode} {i.TaxPercent:0.##}%")
            .Text("Series", "Series", i =>
                i.Serials is not null && i.Serials.Count > 0 ? "Serie: " + string.Join(", ", i.Serials) : null)
            .Text("CantidadPrecio", "Cantidad x precio", i =>
                $"{SaleTicketLayout.Qty(i.Quantity)} {i.Unit} x {SaleTicketLayout.Money(i.UnitPrice)}"))

        .List("Pagos", "Pagos", x => x.Sale.Payments, p => p
            .Text("Medio", "Medio de pago", i => SaleTicketLayout.PaymentLabel(i))
            .Money("Valor", "Valor", i => i.Method == PayMethod.Cash ? i.Tendered : i.Amount)
            .Money("Aplicado", "Valor aplicado a la venta", i => i.Amount)
            .Money("Recibido", "Recibido", i => i.Tendered)
            .Money("Cambio", "Cambio", i => i.Change)
            .Text("Aprobacion", "Aprobación o referencia", i =>
                !string.IsNullOrEmpty(i.ApprovalCode) ? $"Aprobación {i.ApprovalCode}" :
                !string.IsNullOrEmpty(i.Reference) && i.Method != PayMethod.Card ? $"Referencia {i.Reference}" :
                null))

        .List("Impuestos", "Resumen de impuestos", x => Taxes(x.Sale), t => t
            .Text("Impuesto", "Impuesto y tarifa", i => $"{i.Name} {i.Percent:0.##}%")
            .Number("Tarifa", "Tarifa (%)", i => i.Percent)
            .Money("Base", "Base", i => i.Base)
            .Money("Valor", "Valor", i => i.Tax));
}
