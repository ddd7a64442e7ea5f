/*
 * Turns a recorded purchase into a printable document and supplies its default letter layout.
 * GetAsync checks that the purchase exists, loads it through the inventory service, builds a frame
 * for the purchase's own branch, and wraps both in a PurchasePrint. Schema maps named fields and
 * four lists to values read from that print. Page draws a layout that refers to those same names,
 * either as braces such as {Numero} or as list and column keys. Renaming a field in Schema without
 * renaming it in Page breaks the binding.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain;
using Lanverex.Domain.Inventory;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// La <strong>compra</strong> registrada: encabezado del proveedor, productos con su
/// descuento e impuesto, recargos, retenciones y la forma de pago. Reutiliza
/// <see cref="InventoryService.GetPurchaseAsync"/>.
/// </summary>
public sealed class PurchaseDocumentSource(InventoryService inventory, DocumentFrameService frames, IDataStore data) : DocumentSource<PurchasePrint>
{
    private readonly InventoryService _inventory = inventory;
    private readonly DocumentFrameService _frames = frames;
    private readonly IDataStore _data = data;

    /// <summary>
    /// Public so that FactoryDesigns, and code outside the class, can tie a design to this source
    /// by its key.
    /// </summary>
    public const string SourceKey = "doc:compra";

    protected override string Key => SourceKey;
    protected override string Name => "Compra";
    protected override string Description => "Una compra registrada con sus productos, recargos, impuestos, retenciones y forma de pago.";
    protected override string Group => "Compras";
    protected override ReportPageSize DefaultPage => ReportPageSize.Letter;
    /// <summary>
    /// Lines bought in a presentation (Factor other than 1) are shown in presentation units.
    /// Quantity is divided by Factor and UnitCost is multiplied by it. For example, Quantity 24 at
    /// Factor 12 and UnitCost 1,000 prints as 2 at 12,000, and Unidades sums quantities the same
    /// way. Anulada and Modificada yield null unless their condition holds. Modificada needs both
    /// Corrections above zero and a CorrectedUtc. EsCredito is true when OnAccount is positive or
    /// OnCredit is set. A line's Total adds LineTaxes to its discounted Total.
    /// </summary>
    protected override DocumentSchema<PurchasePrint> Schema { get; } = new DocumentSchema<PurchasePrint>()
        .Frame(x => x.Frame)
        .Text("Titulo", "Título", x => "COMPRA")
        .Text("Numero", "Número", x => x.Purchase.Number)
        .Bool("EsAnulada", "Está anulada", x => x.Purchase.Annulled)
        .Text("Anulada", "Marca de anulada", x => x.Purchase.Annulled ? "*** ANULADA ***" : null)
        .DateTime("Fecha", "Fecha y hora", x => x.Frame.Local(x.Purchase.OccurredUtc))
        .Text("Registro", "Registró", x => x.Purchase.User)
        .Text("Proveedor", "Proveedor", x => x.Purchase.SupplierName)
        .Text("ProveedorNit", "NIT del proveedor", x => x.Purchase.SupplierTaxId)
        .Text("FacturaProveedor", "Factura del proveedor", x => string.IsNullOrWhiteSpace(x.Purchase.InvoiceReference) ? "—" : x.Purchase.InvoiceReference)
        .Date("FechaFactura", "Fecha de la factura del proveedor", x => x.Purchase.InvoiceDate?.ToDateTime(TimeOnly.MinValue))
        .Text("NumeroControl", "N.º de control de la factura (Venezuela)", x => x.Purchase.ControlNumber)
        .Text("Bodega", "Bodega", x => x.Purchase.Warehouse)
        .Text("FormaPago", "Forma de pago", x => PaymentLine(x.Purchase))
        .Bool("EsCredito", "Es a crédito", x => x.Purchase.OnAccount > 0 || x.Purchase.OnCredit)
        .Date("Vence", "Vencimiento", x => x.Purchase.DueOn?.ToDateTime(TimeOnly.MinValue))
        .Text("Modificada", "Aviso de compra modificada", x => x.Purchase.Corrections > 0 && x.Purchase.CorrectedUtc is { } c
                ? $"Modificada {x.Purchase.Corrections} {(x.Purchase.Corrections == 1 ? "vez" : "veces")} · última el {x.Frame.Local(c):dd/MM/yyyy}"
                : null)
        .Money("Subtotal", "Subtotal", x => x.Purchase.Subtotal)
        .Money("Descuento", "Descuentos", x => x.Purchase.Discount)
        .Money("Recargos", "Fletes y recargos", x => x.Purchase.Charges)
        .Money("IVA", "IVA", x => x.Purchase.Tax)
        .Money("OtrosImpuestos", "Otros impuestos (ICL, IBUA, ICUI)", x => x.Purchase.AdditionalTaxes)
        .Money("Total", "Total factura", x => x.Purchase.Total)
        .Money("Retenciones", "Retenciones", x => x.Purchase.Retentions)
        .Money("NetoAPagar", "Neto a pagar", x => x.Purchase.Payable)
        .Money("Credito", "Valor a crédito", x => x.Purchase.OnAccount)
        .Text("Observaciones", "Observaciones", x => x.Purchase.Notes)
        .Number("TotalItems", "Total de ítems", x => x.Purchase.Lines.Count)
        .Number("Unidades", "Total de unidades", x => x.Purchase.Lines.Sum(l => l.Factor == 1m ? l.Quantity : l.Quantity / l.Factor))
        .List("Lineas", "Productos", x => x.Purchase.Lines, l => l
                .Text("Codigo", "Código", i => i.Code)
                .Text("Producto", "Producto", i => i.Factor == 1m ? i.Name : $"{i.Name} · {i.Presentation} x {SheetLayout.Qty(i.Factor)}")
                .Number("Cantidad", "Cantidad", i => i.Factor == 1m ? i.Quantity : i.Quantity / i.Factor)
                .Money("Costo", "Costo unitario", i => i.Factor == 1m ? i.UnitCost : i.UnitCost * i.Factor)
                .Number("DescuentoPct", "Descuento %", i => i.DiscountPercent)
                .Number("IvaPct", "IVA %", i => i.TaxPercent)
                .Money("Subtotal", "Subtotal (con descuento)", i => i.Total)
                .Money("Impuestos", "Impuestos", i => LineTaxes(i))
                .Money("Total", "Total con impuestos", i => i.Total + LineTaxes(i)))
        .List("Recargos", "Fletes y recargos", x => x.Purchase.ChargeLines, l => l
                .Text("Concepto", "Concepto", i => i.Description)
                .Money("Valor", "Valor", i => i.Amount)
                .Number("IvaPct", "IVA %", i => i.TaxPercent)
                .Money("IVA", "IVA", i => i.Tax))
        .List("Retenciones", "Retenciones", x => x.Purchase.RetentionLines, l => l
                .Text("Concepto", "Retención", i => i.Name)
                .Number("Tarifa", "Tarifa %", i => i.RatePercent)
                .Money("Base", "Base", i => i.Base)
                .Money("Valor", "Valor", i => i.Amount))
        .List("Pagos", "Pagos", x => x.Purchase.Payments, l => l
                .Text("Medio", "Medio de pago", i => PayName(i.Method))
                .Money("Valor", "Valor", i => i.Amount));

    /// <summary>
    /// Adds IVA and the three special consumption taxes of one line. Both the Impuestos column and
    /// the line's Total column use it.
    /// </summary>
    private static decimal LineTaxes(PurchaseLineDto l) => l.Tax + l.LiquorTax + l.SugaryDrinkTax + l.UltraProcessedTax;

    /// <summary>
    /// Any PayMethod not listed here prints as "Otro".
    /// </summary>
    private static string PayName(PayMethod m) => m switch
    {
        PayMethod.Cash => "Efectivo",
        PayMethod.Card => "Tarjeta",
        PayMethod.Transfer => "Transferencia",
        PayMethod.Advance => "Anticipo",
        _ => "Otro",
    };

    /// <summary>
    /// Builds the one-line payment summary shown under FormaPago. It lists each payment and then
    /// any credit balance, and shortens the text for the common single-entry cases.
    /// </summary>
    private static string PaymentLine(PurchaseDto p)
    {
        // A null Payments collection is treated as empty here and on the next line, so a purchase
        // with no payment records does not throw.
        var medios = (p.Payments ?? Array.Empty<PurchasePaymentDto>()).Select(x => PayName(x.Method) + " " + CountryFormat.Money(x.Amount)).ToList();
        // Advance payments are subtracted from the amount on account before any credit is shown.
        // For example, OnAccount 500,000 with an Anticipo of 200,000 leaves 300,000 listed as
        // credit, together with the due date when DueOn is set.
        var credito = p.OnAccount - (p.Payments ?? Array.Empty<PurchasePaymentDto>()).Where(x => x.Method == PayMethod.Advance).Sum(x => x.Amount);
        if (credito > 0)
            medios.Add("Crédito " + CountryFormat.Money(credito) + (p.DueOn is { } d ? " (vence " + SheetLayout.Day(d) + ")" : ""));
        // Exactly one payment and no remaining credit prints as "De contado · " plus that method,
        // for example "De contado · Efectivo".
        if (medios.Count == 1 && credito <= 0 && p.Payments is { Count: 1 } one) return "De contado · " + PayName(one[0].Method);
        // A single entry with positive credit means there are no payments, only the credit entry,
        // so the summary says just "A crédito".
        if (medios.Count == 1 && credito > 0) return p.DueOn is { } v ? "A crédito · vence " + SheetLayout.Day(v) : "A crédito";
        // Several entries are joined with " · ". An empty list, with no payments and no credit,
        // falls back to "De contado".
        return medios.Count > 0 ? "Pago: " + string.Join(" · ", medios) : "De contado";
    }

    /// <summary>
    /// Returns null for an unknown id before GetPurchaseAsync is called. The frame is built from
    /// the branch the purchase belongs to.
    /// </summary>
    protected override async Task<PurchasePrint?> GetAsync(Guid id, DocumentLoadOptions options, CancellationToken ct)
    {
        if (!await _data.AnyAsync(_data.Query<PurchaseEntry>().Where(p => p.Id == id), ct)) return null;
        var p = await _inventory.GetPurchaseAsync(id, ct);
        var frame = await _frames.BuildAsync(null, await BranchAsync(_data, id, ct), ct);
        return new PurchasePrint(p, frame);
    }

    /// <summary>
    /// A non-blank number is trimmed and matched exactly. A blank or null number returns the most
    /// recent purchase by OccurredUtc. Either query yields null when nothing matches.
    /// </summary>
    public override async Task<Guid?> FindAsync(string? number, CancellationToken ct = default)
    {
        var q = _data.Query<PurchaseEntry>();
        if (!string.IsNullOrWhiteSpace(number))
        {
            var n = number.Trim();
            return await _data.FirstOrDefaultAsync(q.Where(x => x.Number == n).Select(x => (Guid?)x.Id), ct);
        }
        return await _data.FirstOrDefaultAsync(q.OrderByDescending(x => x.OccurredUtc).Select(x => (Guid?)x.Id), ct);
    }

    /// <summary>Sucursal de una compra, para que el marco del documento use la suya.</summary>
    public static Task<Guid?> BranchAsync(IDataStore data, Guid id, CancellationToken ct)
        => data.FirstOrDefaultAsync(data.Query<PurchaseEntry>().Where(p => p.Id == id).Select(p => p.BranchId), ct);

    /// <summary>
    /// Offers a single built-in design, the letter page, bound to this source through SourceKey.
    /// </summary>
    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        yield return new FactoryDesign(
            "compra-hoja-carta",
            "Compra en hoja carta",
            "La compra registrada en hoja carta: proveedor, productos, impuestos, retenciones y pago.",
            SourceKey,
            Page());
    }

    /// <summary>
    /// Builds the letter layout. Every placeholder and key in it must match a field or list name
    /// declared in Schema.
    /// </summary>
    internal static ReportLayout Page()
    {
        var b = LayoutBuilder.Page(ReportPageSize.Letter);
        DocumentHeaders.PageHeader(b, "{Titulo}", "No. {Numero}");

        // This band is gated on EsAnulada, so the annulled mark appears only for annulled
        // purchases.
        b.Band(ReportBandKind.ReportHeader, when: "EsAnulada")
            .Text("{Anulada}", align: ReportTextAlign.Right, bold: true);

        // The control number, warehouse and modification rows carry a When field name, so their
        // display depends on that field. The other rows are always laid out.
        SheetLayout.Info(b,
            new SheetLayout.Row("Proveedor: {Proveedor}", "Fecha: {Fecha}"),
            new SheetLayout.Row("NIT: {ProveedorNit}", "Registró: {Registro}"),
            new SheetLayout.Row("Factura del proveedor: {FacturaProveedor}", "Fecha de la factura: {FechaFactura}"),
            new SheetLayout.Row("N.º de control: {NumeroControl}", When: "NumeroControl"),
            new SheetLayout.Row("Bodega: {Bodega}", When: "Bodega"),
            new SheetLayout.Row("{FormaPago}"),
            new SheetLayout.Row("{Modificada}", When: "Modificada"));

        // The column widths are fractions of the page width and add up to exactly 1.00. Widening
        // one column means narrowing another. The second value in each column is the key of a
        // field inside the Lineas list.
        SheetLayout.Table(b, "Lineas", [
            new SheetLayout.Col("Código", "Codigo", 0.11, ReportTextAlign.Left),
            new SheetLayout.Col("Producto", "Producto", 0.27, ReportTextAlign.Left, Grow: true),
            new SheetLayout.Col("Cant.", "Cantidad", 0.07, ReportTextAlign.Right),
            new SheetLayout.Col("Costo unit.", "Costo", 0.11, ReportTextAlign.Right),
            new SheetLayout.Col("Desc. %", "DescuentoPct", 0.07, ReportTextAlign.Right),
            new SheetLayout.Col("IVA %", "IvaPct", 0.06, ReportTextAlign.Right),
            new SheetLayout.Col("Subtotal", "Subtotal", 0.11, ReportTextAlign.Right),
            new SheetLayout.Col("Impuestos", "Impuestos", 0.09, ReportTextAlign.Right),
            new SheetLayout.Col("Total", "Total", 0.11, ReportTextAlign.Right)]);

        // The charges section gets its own header band, which is bound to the Recargos list.
        b.Band(ReportBandKind.ListHeader, list: "Recargos").Space(2).Text("Fletes y recargos", size: 9, align: ReportTextAlign.Left, bold: true);
        // Each Cell takes an offset and a width as fractions of b.Width. Its text is either a
        // template such as "IVA {IVA}" or a list field key, with null in the other slot. The last
        // cell starts at 0.67, leaving a gap after the value cell that ends at 0.65.
        b.Band(ReportBandKind.Detail, list: "Recargos").Cells(
            new Cell(0, b.Width * 0.50, null, "Concepto", ReportTextAlign.Left),
            new Cell(b.Width * 0.50, b.Width * 0.15, null, "Valor", ReportTextAlign.Right),
            new Cell(b.Width * 0.67, b.Width * 0.15, "IVA {IVA}", null, ReportTextAlign.Right));
        b.Band(ReportBandKind.ListHeader, list: "Retenciones").Space(2).Text("Retenciones", size: 9, align: ReportTextAlign.Left, bold: true);
        // Uses the same offsets as the charges table, so the Valor columns of both tables line up
        // at 0.67.
        b.Band(ReportBandKind.Detail, list: "Retenciones").Cells(
            new Cell(0, b.Width * 0.40, null, "Concepto", ReportTextAlign.Left),
            new Cell(b.Width * 0.40, b.Width * 0.10, "{Tarifa} %", null, ReportTextAlign.Right),
            new Cell(b.Width * 0.50, b.Width * 0.15, null, "Base", ReportTextAlign.Right),
            new Cell(b.Width * 0.67, b.Width * 0.15, null, "Valor", ReportTextAlign.Right));

        // Prints the line count and unit total computed in Schema. Unidades already reflects
        // presentation factors.
        b.Band(ReportBandKind.ReportFooter).Space(2).Text("Total ítems: {TotalItems} · Unidades: {Unidades}", align: ReportTextAlign.Left, size: 8.5);

        // The totals follow the order in which the amounts build up: subtotal, charges, IVA, other
        // taxes, invoice total, retentions and the net payable.
        SheetLayout.Total(b, "Subtotal", "Subtotal");
        SheetLayout.Total(b, "Fletes y recargos", "Recargos", "Recargos");
        SheetLayout.Total(b, "IVA", "IVA");
        SheetLayout.Total(b, "Otros impuestos", "OtrosImpuestos", "OtrosImpuestos");
        SheetLayout.Total(b, "TOTAL FACTURA", "Total", bold: true, size: 11);
        SheetLayout.Total(b, "Retenciones", "Retenciones", "Retenciones");
        SheetLayout.Total(b, "NETO A PAGAR", "NetoAPagar", bold: true, size: 11);
        SheetLayout.Notes(b, "Observaciones");
        SheetLayout.Signatures(b, "Elaboró", "Revisó");
        SheetLayout.Footer(b);
        return b.Build();
    }
}
