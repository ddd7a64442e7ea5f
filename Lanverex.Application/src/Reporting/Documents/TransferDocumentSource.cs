/*
 * Turns stock transfers into a printable document: the schema maps a transfer and its frame to
 * named fields (texts, dates, numbers, money and a list of lines), and the factory letter layout
 * prints those fields through placeholders such as {Origen}. GetAsync first reads only the
 * transfer's origin warehouse, returns null when no transfer has that id, and otherwise loads the
 * full transfer and builds the frame for that warehouse's branch. FindAsync turns a number into an
 * id, or picks the most recently sent transfer when no number is given. The layout refers to
 * fields only by their schema keys, so renaming a key in one place means renaming it in the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>El traslado del documento: el encabezado y sus líneas.</summary>
public sealed record TransferPrint(TransferDto Transfer, DocumentFrame Frame);

/// <summary>El traslado de mercancía entre bodegas o sedes.</summary>
public sealed class TransferDocumentSource(InventoryOpsService ops, DocumentFrameService frames, IDataStore data)
    : DocumentSource<TransferPrint>
{
    /// <summary>La clave del traslado frente al origen de documentos.</summary>
    public const string SourceKey = "doc:traslado";

    /// <inheritdoc />
    protected override string Key => SourceKey;

    /// <inheritdoc />
    protected override string Name => "Traslado entre bodegas";

    /// <inheritdoc />
    protected override string Description => "Un traslado de mercancía entre bodegas o sedes, con su concepto, quién lo envía y quién lo recibe.";

    /// <inheritdoc />
    protected override string Group => "Inventario";

    /// <inheritdoc />
    protected override ReportPageSize DefaultPage => ReportPageSize.Letter;

    /// <inheritdoc />
    protected override DocumentSchema<TransferPrint> Schema { get; } = new DocumentSchema<TransferPrint>()
        .Frame(x => x.Frame)
        .Text("Titulo", "Título", _ => "TRASLADO")
        .Text("Numero", "Número", x => x.Transfer.Number)
        .Text("Origen", "Desde (bodega de origen)", x => x.Transfer.From)
        .Text("Destino", "Hacia (bodega de destino)", x => x.Transfer.To)
        .Text("Concepto", "Concepto", x => string.IsNullOrWhiteSpace(x.Transfer.Notes) ? "—" : x.Transfer.Notes)
        .DateTime("Fecha", "Fecha y hora de envío", x => x.Frame.Local(x.Transfer.SentUtc))
        .Text("EnviadoPor", "Envió", x => x.Transfer.SentBy)
        .Text("Despacha", "Vendedor que despacha", x => x.Transfer.SentSeller)
        .DateTime("FechaRecibido", "Fecha y hora de recibido", x => x.Transfer.ReceivedUtc is { } recibido ? x.Frame.Local(recibido) : null)
        .Text("RecibidoPor", "Recibió", x => x.Transfer.ReceivedBy)
        .Text("Recibe", "Vendedor que recibe", x => x.Transfer.ReceivedSeller)
        .Text("Estado", "Estado", x => x.Transfer.Status switch
        {
            TransferState.Cancelled => "Anulado",
            TransferState.Received => "Recibido",
            TransferState.Rejected => "Rechazado por " + x.Transfer.RejectedBy + ": " + x.Transfer.RejectReason,
            _ => "En tránsito",
        })
        .Text("MotivoDevolucion", "Motivo de la devolución", x => x.Transfer.ReturnReason)
        .Number("TotalItems", "Total de ítems", x => x.Transfer.Lines.Count)
        .Number("Unidades", "Total de unidades", x => x.Transfer.Lines.Sum(l => l.Quantity))
        .Money("Costo", "Costo total trasladado", x => x.Transfer.Lines.Sum(l => Math.Round(l.Quantity * l.UnitCost, 2)))
        .List("Lineas", "Productos", x => x.Transfer.Lines, l => l
            .Number("Item", "N.º de línea", i => i.LineNo)
            .Text("Codigo", "Código", i => i.Code)
            .Text("Producto", "Producto", i => i.Name)
            .Number("Cantidad", "Cantidad", i => i.Quantity)
            .Text("LoteSeries", "Lote o series", i => i.Serials ?? i.Lot)
            .Money("Costo", "Costo unitario", i => i.UnitCost)
            .Money("Total", "Costo total", i => Math.Round(i.Quantity * i.UnitCost, 2)));

    /// <inheritdoc />
    protected override async Task<TransferPrint?> GetAsync(Guid id, DocumentLoadOptions options, CancellationToken ct)
    {
        // La sede del documento es la de la bodega de origen del traslado.
        var from = await data.FirstOrDefaultAsync(data.Query<StockTransfer>().Where(t => t.Id == id).Select(t => (Guid?)t.FromWarehouseId), ct);
        // The projection to Guid? makes an unknown id come back as null rather than an empty Guid,
        // so the method stops here before calling the ops service.
        if (from is null) return null;
        // The transfer is loaded only once its existence is known; its frame is built separately
        // from the origin warehouse id read above.
        var transfer = await ops.GetTransferAsync(id, ct);
        // The frame is built for the branch of the origin warehouse. The schema's date fields pass
        // their UTC values through this frame's Local, so the printed times follow this branch.
        var frame = await frames.BuildAsync(null, await SheetLayout.BranchOfWarehouseAsync(data, from, ct), ct);
        return new TransferPrint(transfer, frame);
    }

    /// <inheritdoc />
    public override async Task<Guid?> FindAsync(string? number, CancellationToken ct = default)
    {
        // Both branches start from this same unfiltered query.
        var query = data.Query<StockTransfer>();
        // A null, empty or whitespace-only number takes the fallback below instead of matching on
        // the number.
        if (!string.IsNullOrWhiteSpace(number))
        {
            // Trimming means "  12 " is looked up as "12". The match is exact, not partial.
            var n = number.Trim();
            // Gives null when no transfer has that exact number.
            return await data.FirstOrDefaultAsync(query.Where(x => x.Number == n).Select(x => (Guid?)x.Id), ct);
        }
        // With no number, the transfer with the latest SentUtc is chosen. The result is null only
        // when there are no transfers at all.
        return await data.FirstOrDefaultAsync(query.OrderByDescending(x => x.SentUtc).Select(x => (Guid?)x.Id), ct);
    }

    /// <summary>La sede del traslado (la de su bodega de origen), o <c>null</c>.</summary>
    public static async Task<Guid?> BranchAsync(IDataStore data, Guid id, CancellationToken ct)
    {
        // Uses the same origin-warehouse lookup as GetAsync. For an unknown id, the null is passed
        // on to BranchOfWarehouseAsync unchanged.
        var from = await data.FirstOrDefaultAsync(data.Query<StockTransfer>().Where(t => t.Id == id).Select(t => (Guid?)t.FromWarehouseId), ct);
        return await SheetLayout.BranchOfWarehouseAsync(data, from, ct);
    }

    /// <inheritdoc />
    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        // The design is tied to SourceKey, so its placeholders are filled from this source's
        // schema.
        yield return new FactoryDesign(
            "traslado-hoja-carta",
            "Traslado en hoja carta",
            "El traslado entre bodegas en hoja carta, para enviarlo con la mercancía y firmar al recibir.",
            SourceKey,
            Page());
    }

    /// <summary>El traslado en hoja carta.</summary>
    internal static ReportLayout Page()
    {
        // The letter page size matches DefaultPage.
        var b = LayoutBuilder.Page(ReportPageSize.Letter);
        Lanverex.Reporting.DocumentHeaders.PageHeader(b, "{Titulo}", "No. {Numero}");
        // Each row names schema keys in braces. A row given When is tied to the field named there,
        // such as FechaRecibido for the receipt line.
        SheetLayout.Info(b,
            new SheetLayout.Row("Desde: {Origen}", "Enviado: {Fecha}"),
            new SheetLayout.Row("Hacia: {Destino}", "Envió: {EnviadoPor}"),
            new SheetLayout.Row("Concepto: {Concepto}", "Estado: {Estado}"),
            new SheetLayout.Row("Despacha: {Despacha}", When: "Despacha"),
            new SheetLayout.Row("Recibido el {FechaRecibido} por {RecibidoPor}", When: "FechaRecibido"),
            new SheetLayout.Row("Recibe: {Recibe}", When: "Recibe"),
            new SheetLayout.Row("Motivo de la devolución: {MotivoDevolucion}", When: "MotivoDevolucion"));
        // The column widths 0.16 + 0.5 + 0.12 + 0.22 add up to 1.0. Each column's second argument
        // is a key inside the Lineas list, not a top-level field.
        SheetLayout.Table(b, "Lineas", [
            new SheetLayout.Col("Código", "Codigo", 0.16, ReportTextAlign.Left),
            new SheetLayout.Col("Producto", "Producto", 0.5, ReportTextAlign.Left, Grow: true),
            new SheetLayout.Col("Cantidad", "Cantidad", 0.12, ReportTextAlign.Right),
            new SheetLayout.Col("Lote o series", "LoteSeries", 0.22, ReportTextAlign.Left, Grow: true)]);
        // Prints the totals once, in the report footer. For example, two lines with quantities 3
        // and 2 print "Total ítems: 2 · Unidades: 5".
        b.Band(ReportBandKind.ReportFooter).Space(1).Text("Total ítems: {TotalItems} · Unidades: {Unidades}", size: 9, bold: true);
        // Three signature boxes follow the totals, for whoever dispatched, carried and received
        // the goods.
        SheetLayout.Signatures(b, "Despachó", "Transportó", "Recibió");
        SheetLayout.Footer(b);
        return b.Build();
    }
}
