/*
 * Supplies quote and order data to the reporting engine and defines the built-in layouts that
 * print it. GetAsync first looks up the quote's branch, which also confirms the quote exists. It
 * then loads the quote through the commercial service and a frame for that branch, and pairs them
 * as a QuotePrint that the schema reads field by field. FindAsync turns a typed number into an id,
 * or picks the most recently created quote when no number is given. Ticket and Page build roll and
 * letter layouts that refer to schema fields by name, so renaming a field means renaming it in
 * both places.
 */
using Lanverex.Reporting;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Documents;

public sealed class QuoteDocumentSource(CommercialService commercial, DocumentFrameService frames, IDataStore data) : DocumentSource<QuotePrint>
{
    /// <summary>
    /// Key and each FactoryDesign below use this same value, so the built-in designs stay tied to
    /// this source.
    /// </summary>
    public const string SourceKey = "doc:cotizacion";

    private readonly CommercialService _commercial = commercial;
    private readonly DocumentFrameService _frames = frames;
    private readonly IDataStore _data = data;
    protected override string Key => SourceKey;
    protected override string Name => "Cotización y pedido";
    protected override string Description => "Una cotización o un pedido de un cliente con sus productos, descuentos y total.";
    protected override string Group => "Ventas";

    /// <summary>
    /// Layouts refer to these names, such as "Titulo" or "Lineas", in braces or field arguments.
    /// Subtotal rebuilds each line's gross as Total plus Discount: a line with Total 90 and
    /// Discount 10 adds 100, and Descuento adds 10. EtiquetaVigencia is null when ValidUntil is
    /// null, so the label and the date are empty together. In Estado, Converted and Cancelled take
    /// priority over expiry, so only other states are checked with IsExpired. FechaVigencia turns
    /// the DateOnly into midnight of that day.
    /// </summary>
    protected override DocumentSchema<QuotePrint> Schema { get; } = new DocumentSchema<QuotePrint>()
        .Frame(x => x.Frame)
        // El encabezado cambia en el título del documento: «COTIZACIÓN» o «PEDIDO».
        .Text("Titulo", "Título (COTIZACIÓN o PEDIDO)", x => x.IsOrder ? "PEDIDO" : "COTIZACIÓN")
        .Text("Numero", "Número", x => x.Quote.Number)
        .Bool("EsPedido", "Es pedido", x => x.IsOrder)
        .DateTime("Fecha", "Fecha y hora", x => x.Frame.Local(x.Quote.CreatedUtc))
        .Text("Elaboro", "Elaboró", x => x.Quote.User)
        .Text("Cliente", "Cliente", x => x.Quote.CustomerName)
        .Text("ClienteDocumento", "Documento del cliente", x => CountryFormat.DisplayDocument(x.Quote.CustomerDocument))
        .Text("EtiquetaVigencia", "«Válida hasta» o «Entrega»", x =>
            x.Quote.ValidUntil is null ? null : x.IsOrder ? "Entrega" : "Válida hasta")
        .Date("FechaVigencia", "Válida hasta o fecha de entrega", x => x.Quote.ValidUntil?.ToDateTime(TimeOnly.MinValue))
        .Text("Estado", "Estado", x => x.Quote.Status switch
        {
            QuoteState.Converted => "Convertida en venta",
            QuoteState.Cancelled => "Anulada",
            _ => x.Quote.IsExpired ? "Vencida" : "Abierta",
        })
        .Text("Venta", "Venta en que se convirtió", x => x.Quote.SaleNumber)
        .Text("Observaciones", "Observaciones", x => x.Quote.Notes)
        .Money("Subtotal", "Subtotal (antes de descuentos)", x => x.Quote.Lines.Sum(l => l.Total + l.Discount))
        .Money("Descuento", "Descuentos", x => x.Quote.Lines.Sum(l => l.Discount))
        .Money("Total", "Total", x => x.Quote.Total)
        .Number("TotalItems", "Total de ítems", x => x.Quote.Lines.Count)
        .Number("Unidades", "Total de unidades", x => x.Quote.Lines.Sum(l => l.Quantity))
        .Text("LeyendaPrecios", "Leyenda de precios", _ => "Precios con impuestos incluidos.")
        // Una línea por producto.
        .List("Lineas", "Productos", x => x.Quote.Lines, l => l
            .Number("Item", "N.º de línea", i => i.LineNo)
            .Text("Codigo", "Código", i => i.Code)
            .Text("Producto", "Producto", i => i.Name)
            .Number("Cantidad", "Cantidad", i => i.Quantity)
            .Text("Unidad", "Unidad", i => i.Unit)
            .Money("Precio", "Precio unitario", i => i.UnitPrice)
            .Money("Bruto", "Valor antes de descuento", i => i.Total + i.Discount)
            .Money("Descuento", "Descuento", i => i.Discount)
            .Money("Total", "Total de la línea", i => i.Total)
            .Text("CantidadPrecio", "Cantidad x precio", i => $"{SaleTicketLayout.Qty(i.Quantity)} {i.Unit} x {SaleTicketLayout.Money(i.UnitPrice)}"));

    /// <summary>
    /// Returns null for an unknown id before the commercial service or the frame service is called.
    /// </summary>
    protected override async Task<QuotePrint?> GetAsync(Guid id, DocumentLoadOptions options, CancellationToken ct)
    {
        // The projection to Guid? is what lets a missing row come back as null; a plain Guid
        // projection would yield Guid.Empty and pass the check below.
        var branch = await _data.FirstOrDefaultAsync(_data.Query<Quote>().Where(q => q.Id == id).Select(q => (Guid?)q.BranchId), ct);
        if (branch is null)
        {
            return null;
        }
        var quote = await _commercial.GetQuoteAsync(id, ct);
        // The frame is built from the quote's own branch, so headers and local time follow where
        // the quote was made.
        var frame = await _frames.BuildAsync(null, branch, ct);
        return new QuotePrint(quote, frame);
    }

    /// <summary>
    /// Surrounding spaces are trimmed, so " 125 " matches "125". A null, empty or whitespace-only
    /// number falls through to the newest quote by CreatedUtc. No match, or no quotes at all, gives
    /// null.
    /// </summary>
    public override async Task<Guid?> FindAsync(string number, CancellationToken ct = default)
    {
        var q = _data.Query<Quote>();
        if (!string.IsNullOrWhiteSpace(number))
        {
            var n = number.Trim();
            return await _data.FirstOrDefaultAsync(q.Where(x => x.Number == n).Select(x => (Guid?)x.Id), ct);
        }
        return await _data.FirstOrDefaultAsync(q.OrderByDescending(x => x.CreatedUtc).Select(x => (Guid?)x.Id), ct);
    }

    /// <summary>
    /// Runs the same branch lookup as GetAsync for callers that have a data store but no instance
    /// of this class; an unknown id gives null.
    /// </summary>
    public static Task<Guid?> BranchAsync(IDataStore data, Guid id, CancellationToken ct) =>
        data.FirstOrDefaultAsync(data.Query<Quote>().Where(q => q.Id == id).Select(q => (Guid?)q.BranchId), ct);

    /// <summary>
    /// Three designs with distinct ids, two rolls and one letter sheet, all bound to SourceKey.
    /// </summary>
    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        yield return new FactoryDesign("cotizacion-tiquete-80", "Cotización en tiquete 80 mm",
            "La cotización o el pedido en rollo de 80 mm, como el tiquete clásico.", SourceKey, Ticket(80));
        yield return new FactoryDesign("cotizacion-tiquete-58", "Cotización en tiquete 58 mm",
            "La cotización o el pedido en rollo de 58 mm.", SourceKey, Ticket(58));
        yield return new FactoryDesign("cotizacion-hoja-carta", "Cotización en hoja carta",
            "La cotización o el pedido en hoja carta, para PDF, correo e impresora de hojas.", SourceKey, Page());
    }

    /// <summary>La cotización o el pedido en rollo del ancho dado.</summary>
    internal static ReportLayout Ticket(int paperMm)
    {
        var b = LayoutBuilder.Roll(paperMm);
        // The TOTAL line below uses this size, three points above the roll's base font.
        var total = b.FontSize + 3;
        var width = b.Width;
        DocumentHeaders.RollHeader(b);
        b.Band(ReportBandKind.Detail, null, null, 0)
            .Text("{Titulo}", null, true, ReportTextAlign.Center, true, null)
            .Text("No. {Numero}", null, true, ReportTextAlign.Center, true, null);
        // Splits the roll width 60/40: with a width of 70, the date spans 0 to 42 and the author
        // spans 42 to 70.
        b.Band(ReportBandKind.Detail, null, null, 0).Cells([new Cell(0, width * 0.6, align: ReportTextAlign.Left, field: "Fecha"),
            new Cell(width * 0.6, width * 0.4, align: ReportTextAlign.Right, field: "Elaboro")]);
        b.Band(ReportBandKind.Detail, null, null, 0).Cells([new Cell(0, width * 0.6, "Cliente: {Cliente}", null, ReportTextAlign.Left, false, null, default, true),
            new Cell(width * 0.6, width * 0.4, align: ReportTextAlign.Right, field: "ClienteDocumento")]);
        // The label comes from EtiquetaVigencia, so the same pair reads Entrega on orders and
        // Válida hasta on quotes.
        b.Band(ReportBandKind.Detail, null, "FechaVigencia", 0)
            .Pair("{EtiquetaVigencia}", "{FechaVigencia}", rightShare: 0.58);
        b.Band(ReportBandKind.Detail, null, null, 0).Separator(1.2);
        // Each product takes up to three rows: its name, then quantity times price with the gross
        // value, then its discount.
        b.Band(ReportBandKind.Detail, "Lineas", null, 0).Field("Producto", align: ReportTextAlign.Left, grow: true);
        b.Band(ReportBandKind.Detail, "Lineas", null, 0).Cells([new Cell(0, width * 0.6, text: "  {CantidadPrecio}"),
            new Cell(width * 0.6, width * 0.4, align: ReportTextAlign.Right, field: "Bruto")]);
        // The discount is shown with a leading minus, so the gross minus this row gives the line
        // total, which the roll does not print per line.
        b.Band(ReportBandKind.Detail, "Lineas", "Descuento", 0)
            .Pair("  Descuento", "-{Descuento}", rightShare: 0.58);
        b.Band(ReportBandKind.ListFooter, "Lineas", null, 0).Separator(1.2);
        // Only the grand total is printed; the roll has no subtotal or discount summary.
        b.Band(ReportBandKind.ReportFooter, null, null, 0).Pair("TOTAL", "{Total}", bold: true, size: total, rightShare: 0.45);
        b.Band(ReportBandKind.ReportFooter, null, "Observaciones", 0).Separator(1.2).Field("Observaciones", align: ReportTextAlign.Left, grow: true);
        b.Band(ReportBandKind.ReportFooter, null, null, 0).Field("LeyendaPrecios", align: ReportTextAlign.Center, grow: true);
        b.Band(ReportBandKind.ReportFooter, null, "PieNegocio", 0).Field("PieNegocio", align: ReportTextAlign.Center, grow: true);
        // Encodes Numero. The width is capped at 56, so on rolls wider than that the barcode does
        // not span the full width.
        b.Band(ReportBandKind.ReportFooter, null, null, 0).Barcode("Numero", height: 10, width: Math.Min(width, 56));
        DocumentHeaders.RollFooter(b);
        return b.Build();
    }

    internal static ReportLayout Page()
    {
        var b = LayoutBuilder.Page(ReportPageSize.Letter, false);
        DocumentHeaders.PageHeader(b, "{Titulo}", "No. {Numero}");
        SheetLayout.Info(b,
            new SheetLayout.Row(Left: "Cliente: {Cliente}", Right: "Fecha: {Fecha}"),
            new SheetLayout.Row(Left: "Documento: {ClienteDocumento}", Right: "Elaboró: {Elaboro}"),
            new SheetLayout.Row(Left: "{EtiquetaVigencia}: {FechaVigencia}", When: "FechaVigencia"),
            new SheetLayout.Row(Left: "Convertida en la venta {Venta}", When: "Venta"));
        // The column shares add up to 1.00 (0.13 + 0.35 + 0.08 + 0.08 + 0.13 + 0.10 + 0.13);
        // changing one means adjusting another to keep the row within the page width.
        SheetLayout.Table(b, "Lineas",
        [
            new SheetLayout.Col("Código", "Codigo", 0.13, ReportTextAlign.Left),
            new SheetLayout.Col("Producto", "Producto", 0.35, ReportTextAlign.Left, true),
            new SheetLayout.Col("Cant.", "Cantidad", 0.08),
            new SheetLayout.Col("Unidad", "Unidad", 0.08, ReportTextAlign.Left),
            new SheetLayout.Col("Precio", "Precio", 0.13),
            new SheetLayout.Col("Desc.", "Descuento", 0.10),
            new SheetLayout.Col("Total", "Total", 0.13),
        ], null);
        b.Band(ReportBandKind.ReportFooter, null, null, 0).Space(1).Text("Total ítems: {TotalItems} · Unidades: {Unidades}", 8.5, false, ReportTextAlign.Left, true, null);
        // Subtotal and Descuentos both depend on Descuento, so a quote with no discount shows only
        // TOTAL.
        SheetLayout.Total(b, "Subtotal", "Subtotal", when: "Descuento", size: 9);
        SheetLayout.Total(b, "Descuentos", "Descuento", when: "Descuento", size: 9);
        SheetLayout.Total(b, "TOTAL", "Total", bold: true, size: 12);
        SheetLayout.Notes(b, "Observaciones");
        // La leyenda va al final para que aplique también a los totales.
        b.Band(ReportBandKind.ReportFooter, null, null, 0).Space(2).Field("LeyendaPrecios", 8.5, align: ReportTextAlign.Left, grow: true);
        SheetLayout.Footer(b);
        return b.Build();
    }
}
