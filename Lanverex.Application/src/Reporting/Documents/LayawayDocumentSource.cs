/*
 * Turns a stored layaway into a printable document. GetAsync loads the layaway by id and pairs it
 * with a frame from DocumentFrameService. Schema maps that pair to named fields and the "Lineas"
 * list. Ticket places those fields on a paper roll of the requested width. FindAsync turns a typed
 * number into an id, and FactoryDesigns offers the 80 mm and 58 mm layouts under SourceKey. The
 * layout names fields with the same strings the schema declares, so a renamed field must be
 * changed in both places.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// Un apartado impreso: el comprobante con sus productos, lo abonado y el saldo.
/// </summary>
public sealed class LayawayDocumentSource(IDataStore data, DocumentFrameService frames) : DocumentSource<LayawayPrint>
{
    /// <summary>
    /// Each factory design carries this key, which ties the design back to this source.
    /// </summary>
    public const string SourceKey = "doc:apartado";

    protected override string Key => SourceKey;
    protected override string Name => "Apartado";
    protected override string Description => "Productos apartados por un cliente, con el total, lo abonado y el saldo.";
    protected override string Group => "Caja";

    /// <summary>
    /// Schema is built once per instance. Fields that return null, such as RecogerAntes when DueOn
    /// is missing, let the layout skip their bands.
    /// </summary>
    protected override DocumentSchema<LayawayPrint> Schema { get; } = new DocumentSchema<LayawayPrint>()
        .Frame(x => x.Frame)
        .Text("Numero", "Número", x => x.Layaway.Number)
        .DateTime("Fecha", "Fecha y hora", x => x.Frame.Local(x.Layaway.CreatedUtc))
        .Text("Cliente", "Cliente", x => x.Layaway.CustomerName)
        .Text("ClienteDocumento", "Documento del cliente", x => x.Layaway.CustomerDocument)
        .Date("RecogerAntes", "Recoger antes de", x => x.Layaway.DueOn?.ToDateTime(TimeOnly.MinValue))
        .Money("Total", "Total", x => x.Layaway.Total)
        .Money("Abonado", "Abonado", x => x.Layaway.Paid)
        .Money("Saldo", "Saldo", x => x.Layaway.Balance)
        .List("Lineas", "Productos", x => x.Layaway.Lines.OrderBy(l => l.LineNo), l => l
            .Number("Item", "N.º de línea", i => i.LineNo)
            .Text("Codigo", "Código", i => i.ProductCode)
            .Text("Producto", "Producto", i => i.ProductName)
            .Number("Cantidad", "Cantidad", i => i.Quantity)
            .Text("Unidad", "Unidad", i => i.Unit)
            .Money("Precio", "Precio unitario", i => i.UnitPrice)
            .Money("Bruto", "Valor antes de descuento", i => i.Gross)
            // El descuento de la línea y el de la venta reparten su valor en las líneas.
            .Money("Descuento", "Descuento", i => i.LineDiscount + i.TotalDiscountShare is var d && d != 0 ? d : null)
            .Money("Total", "Total de la línea", i => i.Total)
            .Text("CantidadPrecio", "Cantidad x precio", i => $"{SaleTicketLayout.Qty(i.Quantity)} {i.Unit} x {SaleTicketLayout.Money(i.UnitPrice)}"));

    protected override async Task<LayawayPrint?> GetAsync(Guid id, DocumentLoadOptions options, CancellationToken ct)
    {
        var layaway = await data.FirstOrDefaultAsync(data.Query<Layaway>().Where(x => x.Id == id), ct);
        // When no layaway matches the id, this returns null without building a frame; otherwise it
        // builds a new frame on every call.
        return layaway is not null ? new LayawayPrint(layaway, await frames.BuildAsync(ct: ct)) : null;
    }

    public override async Task<Guid?> FindAsync(string number, CancellationToken ct = default)
    {
        var apartados = data.Query<Layaway>();

        // A blank or whitespace-only number means no search by number, and the most recently
        // created layaway is used instead.
        if (!string.IsNullOrWhiteSpace(number))
        {
            // Surrounding spaces are trimmed, so " A-12 " is compared as "A-12".
            var n = number.Trim();
            // Casting to Guid? makes an empty result come back as null rather than Guid.Empty.
            return await data.FirstOrDefaultAsync(apartados.Where(l => l.Number == n).Select(l => (Guid?)l.Id), ct);
        }

        return await data.FirstOrDefaultAsync(
            apartados.OrderByDescending(l => l.CreatedUtc).Select(l => (Guid?)l.Id), ct);
    }

    /// <summary>
    /// Las fichas de serie del apartado: el comprobante en rollo de 80 y el de 58 mm.
    /// </summary>
    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        yield return new FactoryDesign(
            "apartado-80", "Apartado 80 mm",
            "El comprobante de apartado en rollo de 80 mm.",
            SourceKey, Ticket(80));
        yield return new FactoryDesign(
            "apartado-58", "Apartado 58 mm",
            "El comprobante de apartado en rollo de 58 mm.",
            SourceKey, Ticket(58));
    }

    /// <summary>
    /// Each call builds a new layout, and only the paper width varies. FactoryDesigns calls it with
    /// 80 and 58.
    /// </summary>
    internal static ReportLayout Ticket(int paperMm)
    {
        var b = LayoutBuilder.Roll(paperMm);
        DocumentHeaders.RollHeader(b);

        b.Band(ReportBandKind.Detail).Text("APARTADO", bold: true, align: ReportTextAlign.Center).Text("No. {Numero}", bold: true, align: ReportTextAlign.Center)
            .Field("Fecha")
            .Pair("Cliente: {Cliente}", "{ClienteDocumento}");
        // This band prints only when RecogerAntes has a value, so a layaway with no DueOn has no
        // pickup line.
        b.Band(ReportBandKind.Detail, when: "RecogerAntes").Pair("Recoger antes de", "{RecogerAntes}");

        // Un producto por renglón y ninguno puede perderse. La cantidad, su unidad y el precio van
        // en el detalle, así el total cierra la cuenta de cada línea.
        b.Band(ReportBandKind.ListHeader, list: "Lineas").Separator();
        b.Band(ReportBandKind.Detail, list: "Lineas").Field("Producto").Pair("  {CantidadPrecio}", "{Bruto}");
        // Descuento is null when the line discount plus the line's share of the sale discount is
        // zero, and then this band is skipped. For example, 1000 + 250 prints "-1250" here, and 0
        // + 0 prints nothing.
        b.Band(ReportBandKind.Detail, list: "Lineas", when: "Descuento")
            .Pair("  Descuento", "-{Descuento}");
        b.Band(ReportBandKind.ListFooter, list: "Lineas").Separator();

        // Total, paid and balance come straight from the layaway, not from the lines. The barcode
        // encodes Numero and is at most 56 wide, or narrower when the roll's Width is smaller.
        b.Band(ReportBandKind.ReportFooter).Pair("TOTAL", "{Total}", bold: true)
            .Pair("Abonado", "{Abonado}")
            .Pair("SALDO", "{Saldo}", true, b.FontSize + 3, null, 0.55)
            .Text("La mercancía queda apartada a su nombre.", align: ReportTextAlign.Center)
            .Barcode("Numero", height: 10, width: Math.Min(b.Width, 56));

        // The shared roll footer is added after the report footer, so it closes the ticket.
        DocumentHeaders.RollFooter(b);
        return b.Build();
    }
}
