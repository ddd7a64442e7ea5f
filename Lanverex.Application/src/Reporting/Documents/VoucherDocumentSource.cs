/*
 * Prints an inventory entry or exit voucher through the shared document-source base. The schema
 * maps a VoucherPrint, which pairs the voucher data with its page frame, to named fields and a
 * product list. The base turns that into a report data set, or into a one-row sample. FindAsync
 * resolves a voucher id from its number, or picks the newest voucher when no number is given.
 * GetAsync loads the voucher and builds the frame for the branch that owns the voucher's
 * warehouse. FactoryDesigns offers one letter-size layout whose placeholders refer to the schema's
 * field names.
 */
using Microsoft.Extensions.DependencyInjection;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// El <b>ingreso o egreso de inventario</b> impreso, desde el esquema: su motivo, bodega, fecha,
/// usuario y los productos valorizados al costo. El documento lo arman el <b>voucher</b>
/// —<see cref="InventoryVoucherService"/>— y el <b>marco</b> de la página —<see cref="DocumentFrameService"/>—.
/// </summary>
public sealed class VoucherDocumentSource(
    InventoryVoucherService vouchers,
    DocumentFrameService frames,
    IDataStore data) : DocumentSource<VoucherPrint>
{
    /// <summary>La fuente del comprobante de inventario impreso.</summary>
    public const string SourceKey = "doc:comprobante-inventario";

    protected override string Key => SourceKey;
    protected override string Name => "Comprobante de entrada o salida de inventario";
    protected override string Description => "Un ingreso o egreso de inventario con su motivo, bodega y productos valorizados al costo.";
    protected override string Group => "Inventario";
    protected override ReportPageSize DefaultPage => ReportPageSize.Letter;

    /// <summary>
    /// Field names such as Titulo, Numero or Lineas are the keys that Page uses in braces and as
    /// the table's list name, so the two must match. Fecha goes through the frame's Local, so its
    /// value depends on the branch frame. TotalItems counts lines while Unidades sums their
    /// quantities: two lines of 3 and 5 units give 2 and 8.
    /// </summary>
    protected override DocumentSchema<VoucherPrint> Schema { get; } = new DocumentSchema<VoucherPrint>()
        .Frame(d => d.Frame)
        .Text("Titulo", "Título (INGRESO o EGRESO)", d => VoucherConcepts.Title(d.Voucher.Direction).ToUpperInvariant() + " DE INVENTARIO")
        .Text("Numero", "Número", d => d.Voucher.Number)
        .Bool("EsIngreso", "Es ingreso", d => d.IsIn)
        .Text("Motivo", "Motivo", d => VoucherConcepts.Label(d.Voucher.Concept))
        .Text("Bodega", "Bodega", d => d.Voucher.Warehouse)
        .DateTime("Fecha", "Fecha y hora", d => d.Frame.Local(d.Voucher.OccurredUtc))
        .Text("Registro", "Registró", d => d.Voucher.User)
        .Money("Total", "Total al costo", d => d.Voucher.Total)
        .Number("TotalItems", "Total de ítems", d => d.Voucher.Lines.Count)
        .Number("Unidades", "Total de unidades", d => d.Voucher.Lines.Sum(l => l.Quantity))
        .Text("Observaciones", "Observaciones", d => d.Voucher.Notes)
        .List("Lineas", "Productos", d => d.Voucher.Lines, l => l
            .Text("Codigo", "Código", i => i.Code)
            .Text("Producto", "Producto", i => i.Name)
            .Number("Cantidad", "Cantidad", i => i.Quantity)
            .Text("Lote", "Lote", i => i.LotNumber)
            .Money("Costo", "Costo unitario", i => i.UnitCost)
            .Money("Total", "Total", i => i.Total));

    /// <summary>Busca por número exacto; sin número, el voucher más reciente.</summary>
    public override async Task<Guid?> FindAsync(string? number, CancellationToken ct = default)
    {
        // The same base query serves both branches below.
        var query = data.Query<InventoryVoucher>();
        if (!string.IsNullOrWhiteSpace(number))
        {
            // Trimming lets " 0012 " match a stored "0012". Matching is exact equality, with no
            // partial search.
            var n = number.Trim();
            return await data.FirstOrDefaultAsync(query.Where(x => x.Number == n).Select(x => (Guid?)x.Id), ct);
        }
        // Ordering by OccurredUtc descending puts the newest voucher first. Casting the id to
        // Guid? makes an empty table yield null instead of an empty Guid.
        return await data.FirstOrDefaultAsync(query.OrderByDescending(x => x.OccurredUtc)
            .Select(x => (Guid?)x.Id), ct);
    }

    /// <summary>La sucursal de la bodega del comprobante.</summary>
    public static async Task<Guid?> BranchAsync(IDataStore data, Guid id, CancellationToken ct)
    {
        // The nullable projection turns a missing voucher into a null warehouse id, which is
        // passed on to the branch lookup as is.
        var warehouse = await data.FirstOrDefaultAsync(data.Query<InventoryVoucher>().Where(v => v.Id == id)
            .Select(v => (Guid?)v.WarehouseId), ct);
        return await SheetLayout.BranchOfWarehouseAsync(data, warehouse, ct);
    }

    protected override async Task<VoucherPrint?> GetAsync(Guid id, DocumentLoadOptions options, CancellationToken ct)
    {
        // This is the same warehouse lookup as in BranchAsync. Here it also checks that the
        // voucher exists: a missing id returns null, and LoadAsync then returns null without
        // building a data set.
        var warehouse = await data.FirstOrDefaultAsync(data.Query<InventoryVoucher>().Where(v => v.Id == id)
            .Select(v => (Guid?)v.WarehouseId), ct);
        if (warehouse is null) return null;
        var voucher = await vouchers.GetAsync(id, ct);
        // The branch of the voucher's warehouse is resolved first and given to BuildAsync together
        // with a null first argument.
        var frame = await frames.BuildAsync(null, await SheetLayout.BranchOfWarehouseAsync(data, warehouse, ct), ct);
        return new VoucherPrint(voucher, frame);
    }

    /// <summary>Un solo diseño de fábrica: el comprobante en hoja carta, con los productos al costo
    /// y espacio para firmas.</summary>
    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        // SourceKey ties this design to this source in the catalog.
        yield return new FactoryDesign("comprobante-inventario-hoja-carta", "Comprobante de inventario en hoja carta",
            "El ingreso o egreso de inventario en hoja carta, con los productos al costo y espacio para firmas.",
            SourceKey, Page());
    }

    /// <summary>La hoja carta: el título y el número, el motivo, la fecha, la bodega y el usuario,
    /// la tabla de productos, los totales, las observaciones, las firmas y el pie.</summary>
    internal static ReportLayout Page()
    {
        var page = LayoutBuilder.Page(ReportPageSize.Letter, false);
        DocumentHeaders.PageHeader(page, "{Titulo}", "No. {Numero}");
        SheetLayout.Info(page,
        [
            new SheetLayout.Row("Motivo: {Motivo}", "Fecha: {Fecha}", null),
            new SheetLayout.Row("Bodega: {Bodega}", "Registró: {Registro}", null),
        ]);
        // The second value of each column names a field of the Lineas list. The widths add up to
        // exactly 1.0: 0.14 + 0.38 + 0.1 + 0.1 + 0.14 + 0.14.
        SheetLayout.Table(page, "Lineas",
        [
            new SheetLayout.Col("Código", "Codigo", 0.14, ReportTextAlign.Left, false),
            new SheetLayout.Col("Producto", "Producto", 0.38, ReportTextAlign.Left, true),
            new SheetLayout.Col("Cantidad", "Cantidad", 0.1, ReportTextAlign.Right, false),
            new SheetLayout.Col("Lote", "Lote", 0.1, ReportTextAlign.Left, false),
            new SheetLayout.Col("Costo unit.", "Costo", 0.14, ReportTextAlign.Right, false),
            new SheetLayout.Col("Total", "Total", 0.14, ReportTextAlign.Right, false),
        ], null);
        // This footer band line shows the counts from TotalItems and Unidades, in smaller text
        // than the total that follows.
        page.Band(ReportBandKind.ReportFooter, null, null, 0).Space(1)
            .Text("Total ítems: {TotalItems} · Unidades: {Unidades}", 8.5, false, ReportTextAlign.Left, true, null);
        SheetLayout.Total(page, "TOTAL AL COSTO", "Total", null, true, 12);
        SheetLayout.Notes(page, "Observaciones");
        SheetLayout.Signatures(page, ["Elaboró", "Revisó"]);
        SheetLayout.Footer(page);
        return page.Build();
    }
}
