/*
 * Builds the printable purchase order sent to a supplier. FindAsync turns an order number, or
 * nothing, into an order id. GetAsync loads that order together with the letterhead frame of the
 * branch that owns its warehouse. The schema built in the constructor pulls named fields out of
 * the loaded PurchaseOrderPrint. Page() builds the letter-size layout whose {placeholders} and
 * column bindings name those same fields, and FactoryDesigns offers that layout bound to
 * SourceKey.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>La orden de compra que se imprime para enviarla al proveedor.</summary>
public sealed record PurchaseOrderPrint(PurchaseOrderDto Order, DocumentFrame Frame);

public sealed class PurchaseOrderDocumentSource : DocumentSource<PurchaseOrderPrint>
{
    private readonly InventoryOpsService _ops;
    private readonly DocumentFrameService _frames;
    private readonly IDataStore _data;

    /// <summary>
    /// The schema takes the frame's shared fields through x =&gt; x.Frame and adds the order's own
    /// fields. Any Status other than the four listed values prints as "Anulada". A line's
    /// Presentacion is null when Factor is exactly 1. With Factor 12 and Presentation "Caja" it is
    /// "Caja x " followed by 12 as formatted by SheetLayout.Qty. The line total rounds with
    /// Math.Round's default to-even rule, so 3 × 1.005 = 3.015 gives 3.02.
    /// </summary>
    public PurchaseOrderDocumentSource(
        InventoryOpsService ops,
        DocumentFrameService frames,
        IDataStore data)
    {
        _ops = ops;
        _frames = frames;
        _data = data;

        // Field keys such as "Numero", "Lineas" and "Presentacion" are the names the placeholders
        // in Page() refer to, so renaming a key means changing the layout too.
        Schema = DocumentFrameFields.Frame(new DocumentSchema<PurchaseOrderPrint>(), x => x.Frame)

            .Text("Titulo", "Título", _ => "ORDEN DE COMPRA")

            .Text("Numero", "Número", x => x.Order.Number)
            .DateTime("Fecha", "Fecha y hora", x => x.Frame.Local(x.Order.CreatedUtc))
            .Text("Elaboro", "Elaboró", x => x.Order.User)

            .Text("Proveedor", "Proveedor", x => x.Order.Supplier)
            .Text("CorreoProveedor", "Correo del proveedor", x => x.Order.SupplierEmail)
            .Text("Bodega", "Entregar en (bodega)", x => x.Order.Warehouse)
            .Date("EntregaEsperada", "Entrega esperada", x => x.Order.ExpectedOn?.ToDateTime(TimeOnly.MinValue))
            .Text("Estado", "Estado", x => x.Order.Status switch
            {
                PurchaseOrderState.Draft => "Borrador",
                PurchaseOrderState.Sent => "Enviada",
                PurchaseOrderState.PartiallyReceived => "Recibida en parte",
                PurchaseOrderState.Received => "Recibida",
                _ => "Anulada",
            })

            .Money("Total", "Total", x => x.Order.Total)
            .Number("TotalItems", "Total de ítems", x => x.Order.Lines.Count)
            .Number("Unidades", "Total de unidades", x => x.Order.Lines.Sum(l => l.Quantity))

            .Text("Observaciones", "Observaciones", x => x.Order.Notes)

            .List("Lineas", "Productos", x => x.Order.Lines, l => l
                .Number("Item", "N.º de línea", i => i.LineNo)
                .Text("Codigo", "Código", i => i.Code)
                .Text("Producto", "Producto", i => i.Name)
                .Text("Presentacion", "Presentación en que se pidió",
                    i => i.Factor == 1m ? null : $"{i.Presentation} x {SheetLayout.Qty(i.Factor)}")
                .Number("Cantidad", "Cantidad", i => i.Quantity)
                .Money("Costo", "Costo unitario", i => i.UnitCost)
                .Money("Total", "Total de la línea", i => Math.Round(i.Quantity * i.UnitCost, 2))
                .Number("Recibido", "Cantidad recibida", i => i.Received));
    }

    protected override string Key => SourceKey;
    protected override string Name => "Orden de compra";
    protected override string Description => "Una orden de compra con los productos pedidos al proveedor, su costo y la bodega de entrega.";
    protected override string Group => "Compras";
    protected override ReportPageSize DefaultPage => ReportPageSize.Letter;

    protected override DocumentSchema<PurchaseOrderPrint> Schema { get; }

    /// <summary>
    /// The same key is returned by Key and stamped on the factory design, which ties that layout to
    /// this source.
    /// </summary>
    public const string SourceKey = "doc:orden-compra";

    protected override async Task<PurchaseOrderPrint?> GetAsync(Guid id, DocumentLoadOptions options, CancellationToken ct)
    {
        // Only the warehouse id is read, to confirm the order exists before the full DTO is
        // loaded. The same id also picks the branch whose letterhead heads the page.
        var order = await _data.FirstOrDefaultAsync(
            _data.Query<PurchaseOrder>().Where(o => o.Id == id).Select(o => (Guid?)o.WarehouseId), ct);
        // A missing order returns null here, so no DTO or frame is built for it.
        if (!order.HasValue) return null;

        // The full DTO is fetched only after the existence check above has passed.
        var dto = await _ops.GetPurchaseOrderAsync(id, ct);
        // The branch comes from the warehouse id read above, so the letterhead belongs to the
        // branch of the delivery warehouse.
        var frame = await _frames.BuildAsync(null, await SheetLayout.BranchOfWarehouseAsync(_data, order, ct), ct);
        return new PurchaseOrderPrint(dto, frame);
    }

    public override async Task<Guid?> FindAsync(string? number, CancellationToken ct = default)
    {
        var query = _data.Query<PurchaseOrder>();
        // A null, empty or whitespace-only number falls through to the most-recent-order lookup
        // instead of searching for an empty number.
        if (!string.IsNullOrWhiteSpace(number))
        {
            // Padded input still matches a stored number. After trimming, the match is exact.
            var n = number.Trim();
            return await _data.FirstOrDefaultAsync(
                query.Where(x => x.Number == n).Select(x => (Guid?)x.Id), ct);
        }

        // With no number given, the most recently created order is used, or null if there are
        // none.
        return await _data.FirstOrDefaultAsync(
            query.OrderByDescending(x => x.CreatedUtc).Select(x => (Guid?)x.Id), ct);
    }

    /// <summary>
    /// <para>La sucursal de una orden de compra, a través de su bodega.</para>
    /// </summary>
    public static async Task<Guid?> BranchAsync(IDataStore data, Guid id, CancellationToken ct)
    {
        // This repeats the lookup done in GetAsync. For an unknown id the warehouse id is null,
        // and that null is passed on to BranchOfWarehouseAsync as it is.
        var warehouse = await data.FirstOrDefaultAsync(
            data.Query<PurchaseOrder>()
                .Where(o => o.Id == id).Select(o => (Guid?)o.WarehouseId), ct);
        return await SheetLayout.BranchOfWarehouseAsync(data, warehouse, ct);
    }


    /// <summary>
    /// Yields exactly one built-in design, the letter-size layout from Page().
    /// </summary>
    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        yield return new FactoryDesign(
            "orden-compra-hoja-carta",
            "Orden de compra en hoja carta",
            "La orden de compra en hoja carta, para enviarla al proveedor.",
            SourceKey, Page());
    }

    /// <summary>
    /// Every {name} in the text here, the "Lineas" list and the column bindings must match a key
    /// declared in the constructor's schema.
    /// </summary>
    internal static ReportLayout Page()
    {
        var b = LayoutBuilder.Page(ReportPageSize.Letter);
        DocumentHeaders.PageHeader(b, "{Titulo}", "No. {Numero}");

        SheetLayout.Info(b,
            new("Proveedor: {Proveedor}", "Fecha: {Fecha}", null),
            new("Entregar en: {Bodega}", "Elaboró: {Elaboro}", null),
            new("Entrega esperada: {EntregaEsperada}", null, "EntregaEsperada"));

        // The column widths 0.14 + 0.44 + 0.12 + 0.15 + 0.15 add up to 1.00 of the table. The
        // per-line note comes from the Presentacion field, so lines with a factor of 1 get no note
        // text.
        SheetLayout.Table(b, "Lineas", [
            new SheetLayout.Col("Código", "Codigo", .14, ReportTextAlign.Left),
            new SheetLayout.Col("Producto", "Producto", .44, ReportTextAlign.Left, true),
            new SheetLayout.Col("Cantidad", "Cantidad", .12),
            new SheetLayout.Col("Costo unit.", "Costo", .15),
            new SheetLayout.Col("Total", "Total", .15)],
            note: "Presentacion");

        // TotalItems counts order lines, while Unidades sums their quantities. Two lines of 5 and
        // 3 units print 2 and 8.
        b.Band(ReportBandKind.ReportFooter).Space(1)
            .Text("Total ítems: {TotalItems} · Unidades: {Unidades}", 8.5, align: ReportTextAlign.Left);
        // This "Total" is the order-level field, not the per-line "Total" declared inside the
        // Lineas list.
        SheetLayout.Total(b, "TOTAL", "Total", bold: true, size: 12);

        SheetLayout.Notes(b, "Observaciones");
        SheetLayout.Signatures(b, "Elaboró", "Autorizó");
        SheetLayout.Footer(b);
        return b.Build();
    }
}
