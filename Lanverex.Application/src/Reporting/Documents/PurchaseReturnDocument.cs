/*
 * Prints a supplier purchase return. PurchaseReturnSchema maps a PurchaseReturnPrint, which holds
 * the return DTO and a branch frame, to named fields and a line list, and it builds the
 * letter-size factory layout whose placeholders and column bindings use those field names.
 * PurchaseReturnDocumentSource exposes the schema to the reporting system and hands loading,
 * lookup by number and branch lookup to the schema's static helpers. Each call from the source
 * passes false for the credit-note flag, so the source reaches returns and annulments but not
 * credit notes. Field keys in the schema and names in the layout must stay matched, because the
 * layout refers to them only as text.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Reporting;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// Its static helpers take a creditNote flag, so one set of code can serve both credit notes and
/// other returns.
/// </summary>
internal static class PurchaseReturnSchema
{
    /// <summary>
    /// Starts from the common frame fields read through x.Frame and then adds the return's own
    /// fields, each given as a key, a display label and a getter. Keys such as "Titulo", "Lineas"
    /// or "Codigo" are what Page binds to, so renaming a key here means renaming it in Page too.
    /// The "Lineas" list reuses keys like "Subtotal" and "IvaPct" at line scope.
    /// </summary>
    public static DocumentSchema<PurchaseReturnPrint> Build() => DocumentFrameFields.Frame(new DocumentSchema<PurchaseReturnPrint>(), x => x.Frame)
        .Text("Titulo", "Título del documento", x => Kind(x.Return.Kind).ToUpperInvariant())
        .Text("Numero", "Número", x => x.Return.Number)
        .Bool("EsNotaCredito", "Es nota crédito", x => x.Return.Kind == ReturnKind.CreditNote)
        .Bool("EsAnulacion", "Es anulación de compra", x => x.Return.Kind == ReturnKind.Annulment)
        .DateTime("Fecha", "Fecha y hora", x => x.Frame.Local(x.Return.OccurredUtc))
        .Text("Registro", "Registró", x => x.Return.User)
        .Text("Autorizo", "Autorizó", x => x.Return.AuthorizedBy)
        .Text("Proveedor", "Proveedor", x => x.Return.SupplierName)
        .Text("ProveedorNit", "NIT del proveedor", x => x.Return.SupplierTaxId)
        .Text("Compra", "Compra que se devuelve", x => x.Return.PurchaseNumber)
        .Text("NotaCreditoProveedor", "Nota crédito del proveedor", x => x.Return.SupplierCreditNote)
        .Text("Bodega", "Bodega", x => x.Return.Warehouse)
        .Text("EtiquetaMotivo", "«Motivo» o «Concepto»", x => x.Return.Kind == ReturnKind.CreditNote ? "Concepto" : "Motivo")
        .Text("Motivo", "Motivo o concepto", x => Why(x.Return))
        .Text("Compensacion", "Cómo compensa el proveedor", x => Settlement(x.Return.Settlement) + (x.Return.Reference is { } r ? " " + r : ""))
        .Money("Subtotal", "Subtotal", x => x.Return.Subtotal)
        .Money("Recargos", "Fletes y recargos", x => x.Return.Charges)
        .Money("IVA", "IVA", x => x.Return.Tax)
        .Number("IvaPct", "IVA % (nota crédito)", x => x.Return.TaxPercent)
        .Money("OtrosImpuestos", "Otros impuestos", x => x.Return.AdditionalTaxes)
        .Money("Retenciones", "Retenciones reversadas", x => x.Return.Retentions)
        .Money("Total", "Valor devuelto", x => x.Return.Total)
        .Number("Unidades", "Total de unidades", x => x.Return.Lines.Sum(l => l.Quantity))
        .Text("Observaciones", "Observaciones", x => x.Return.Notes)
        .List("Lineas", "Productos", x => x.Return.Lines, l => l
            .Number("Item", "N.º de línea", i => i.LineNo)
            .Text("Codigo", "Código", i => i.Code)
            .Text("Producto", "Producto", i => i.Name)
            .Number("Cantidad", "Cantidad", i => i.Quantity)
            .Text("Lote", "Lote", i => i.LotNumber)
            .Text("Series", "Series", i => i.Serials is { Length: > 0 } ? $"Serie: {i.Serials}" : null)
            .Money("Costo", "Costo unitario", i => i.UnitCost)
            .Money("Subtotal", "Subtotal", i => i.Base)
            .Number("IvaPct", "IVA %", i => i.TaxPercent)
            .Money("Impuestos", "Impuestos", i => i.Tax + i.AdditionalTaxes)
            .Money("Total", "Total", i => i.Base + i.Tax + i.AdditionalTaxes));

    /// <summary>
    /// Annulment and CreditNote have their own titles. Any other kind falls back to "Devolución de
    /// compra", which Titulo then uppercases.
    /// </summary>
    static string Kind(ReturnKind k) => k switch { ReturnKind.Annulment => "Anulación de compra", ReturnKind.CreditNote => "Nota crédito de proveedor", _ => "Devolución de compra" };

    /// <summary>
    /// A credit note that has a Concept is described by that concept. A credit note whose Concept
    /// is null, and any other kind, falls through to Reason. Values not listed in either switch
    /// become "Otro".
    /// </summary>
    static string Why(PurchaseReturnDto r) => r.Kind == ReturnKind.CreditNote && r.Concept is { } concept ? concept switch
    {
        CreditConcept.EarlyPayment => "Pronto pago", CreditConcept.Rebate => "Rebate por volumen o metas",
        CreditConcept.ConditionalDiscount => "Otro descuento condicionado", CreditConcept.CommercialDiscount => "Descuento comercial posterior",
        CreditConcept.PriceAdjustment => "Ajuste de precio", _ => "Otro",
    } : r.Reason switch
    {
        ReturnReason.Damaged => "Mercancía averiada", ReturnReason.Expired => "Vencida",
        ReturnReason.OrderError => "Error de pedido", ReturnReason.Surplus => "Sobrante", _ => "Otro",
    };

    /// <summary>
    /// Account and Cash have their own labels, and any other value prints as "Transferencia".
    /// Compensacion adds Reference after a space: for example, Cash with the reference "R-12" gives
    /// "Efectivo a caja R-12".
    /// </summary>
    static string Settlement(ReturnSettlement s) => s switch
    {
        ReturnSettlement.Account => "Abono a lo que se le debe", ReturnSettlement.Cash => "Efectivo a caja", _ => "Transferencia",
    };

    /// <summary>Carga la devolución — o una anulación cuando <paramref name="creditNote"/> es falso;
    /// si no, una nota crédito — con su sucursal.</summary>
    public static async Task<PurchaseReturnPrint> LoadAsync(PurchaseReturnService returns, DocumentFrameService frames, IDataStore data, Guid id, bool creditNote, CancellationToken ct)
    {
        // Reads only Kind and BranchId first, so a return of the wrong kind is rejected before the
        // full DTO and the frame are loaded.
        var r = await data.FirstOrDefaultAsync(data.Query<PurchaseReturn>().Where(x => x.Id == id)
            .Select(x => new { x.Kind, x.BranchId }), ct);
        // Parses as (r.Kind == CreditNote) != creditNote. An unknown id, a credit note requested
        // as a return, or a return requested as a credit note each give null.
        if (r is null || r.Kind == PurchaseReturnKind.CreditNote != creditNote) return null;

        var dto = await returns.GetAsync(id, ct);
        // Builds the frame for the branch stored on the return.
        var frame = await frames.BuildAsync(branchId: r.BranchId, ct: ct);
        return new PurchaseReturnPrint(dto, frame);
    }

    public static Task<Guid?> FindAsync(IDataStore data, string number, bool creditNote, CancellationToken ct)
    {
        // Uses the same kind split as LoadAsync, so an id found here loads there when the same
        // flag is passed.
        var q = creditNote
            ? data.Query<PurchaseReturn>().Where(r => r.Kind == PurchaseReturnKind.CreditNote)
            : data.Query<PurchaseReturn>().Where(r => r.Kind != PurchaseReturnKind.CreditNote);
        // A blank or whitespace-only number picks the most recent matching return by OccurredUtc.
        // Otherwise the trimmed number must match exactly. In both cases the Guid? projection
        // yields null when nothing matches.
        return string.IsNullOrWhiteSpace(number)
            ? data.FirstOrDefaultAsync(q.OrderByDescending(x => x.OccurredUtc).Select(x => (Guid?)x.Id), ct)
            : data.FirstOrDefaultAsync(q.Where(x => x.Number == number.Trim()).Select(x => (Guid?)x.Id), ct);
    }

    /// <summary>
    /// Yields null when no return has this id.
    /// </summary>
    public static Task<Guid?> BranchAsync(IDataStore data, Guid id, CancellationToken ct)
        => data.FirstOrDefaultAsync(data.Query<PurchaseReturn>().Where(r => r.Id == id).Select(r => r.BranchId), ct);

    // ── diseño de fábrica: hoja carta ───────────────────────────────────────

    /// <summary>Devolución o anulación de compra en hoja carta, para entregarla al proveedor.</summary>
    public static ReportLayout Page(bool creditNote)
    {
        var b = LayoutBuilder.Page(ReportPageSize.Letter);
        DocumentHeaders.PageHeader(b, "{Titulo}", "No. {Numero}");
        SheetLayout.Info(b,
            new SheetLayout.Row("Proveedor: {Proveedor}", "Fecha: {Fecha}"),
            new SheetLayout.Row("NIT: {ProveedorNit}", "Registró: {Registro}"),
            new SheetLayout.Row("Compra: {Compra}", When: "Compra"),
            new SheetLayout.Row("Nota crédito del proveedor: {NotaCreditoProveedor}", When: "NotaCreditoProveedor"),
            new SheetLayout.Row("Bodega: {Bodega}", When: "Bodega"),
            new SheetLayout.Row("{EtiquetaMotivo}: {Motivo}", "Autorizó: {Autorizo}"),
            new SheetLayout.Row("Compensación: {Compensacion}"));
        // The eight width fractions add up to 1.00 (.12+.30+.08+.10+.11+.10+.09+.10), so widening
        // one column means shrinking another.
        SheetLayout.Table(b, "Lineas", [
            new("Código", "Codigo", .12, ReportTextAlign.Left),
            new("Producto", "Producto", .30, ReportTextAlign.Left, true),
            new("Cant.", "Cantidad", .08, ReportTextAlign.Right),
            new("Lote", "Lote", .10, ReportTextAlign.Left),
            new("Costo unit.", "Costo", .11, ReportTextAlign.Right),
            new("Subtotal", "Subtotal", .10, ReportTextAlign.Right),
            new("Impuestos", "Impuestos", .09, ReportTextAlign.Right),
            new("Total", "Total", .10, ReportTextAlign.Right)], note: "Series");
        b.Band(ReportBandKind.ReportFooter).Space(2);
        // With creditNote the labels change: the subtotal reads "Base", IVA shows IvaPct, and the
        // total reads "VALOR DE LA NOTA". The fields each row binds to stay the same.
        SheetLayout.Total(b, creditNote ? "Base" : "Subtotal", "Subtotal");
        SheetLayout.Total(b, "Fletes y recargos", "Recargos", "Recargos");
        SheetLayout.Total(b, creditNote ? "IVA {IvaPct} %" : "IVA", "IVA");
        SheetLayout.Total(b, "Otros impuestos", "OtrosImpuestos", "OtrosImpuestos");
        SheetLayout.Total(b, "Retenciones reversadas", "Retenciones", "Retenciones");
        SheetLayout.Total(b, creditNote ? "VALOR DE LA NOTA" : "VALOR DEVUELTO", "Total", null, true, 12);
        SheetLayout.Notes(b, "Observaciones");
        // Adds signature spaces for the person who prepared the document and for the supplier who
        // receives it.
        SheetLayout.Signatures(b, "Elaboró", "Recibió el proveedor");
        SheetLayout.Footer(b);
        return b.Build();
    }
}

/// <summary>
/// Sits between the reporting system and PurchaseReturnSchema, and passes false for the credit-note
/// flag on every call.
/// </summary>
public sealed class PurchaseReturnDocumentSource(PurchaseReturnService returns, DocumentFrameService frames, IDataStore data) : DocumentSource<PurchaseReturnPrint>
{
    /// <summary>
    /// This key serves both as Key and as the source key of the factory design, which ties that
    /// design to this source.
    /// </summary>
    public const string SourceKey = "doc:devolucion-proveedor";
    protected override string Key => SourceKey;
    protected override string Name => "Devolución a proveedor";
    protected override string Description => "Una devolución de mercancía al proveedor o la anulación de una compra, con lo devuelto y cómo se compensó.";
    protected override string Group => "Compras";
    protected override ReportPageSize DefaultPage => ReportPageSize.Letter;
    /// <summary>
    /// The schema is built once for each instance, when the instance is constructed.
    /// </summary>
    protected override DocumentSchema<PurchaseReturnPrint> Schema { get; } = PurchaseReturnSchema.Build();

    /// <summary>
    /// Because the flag is false, a credit-note id yields null here.
    /// </summary>
    protected override Task<PurchaseReturnPrint> GetAsync(Guid id, DocumentLoadOptions options, CancellationToken ct)
        => PurchaseReturnSchema.LoadAsync(returns, frames, data, id, false, ct);

    /// <summary>
    /// Searches only returns and annulments, with the blank-number and trimming rules of
    /// PurchaseReturnSchema.FindAsync.
    /// </summary>
    public override Task<Guid?> FindAsync(string number, CancellationToken ct = default)
        => PurchaseReturnSchema.FindAsync(data, number, false, ct);

    /// <summary>
    /// Takes the data store as an argument, so callers can use it without a source instance.
    /// </summary>
    public static Task<Guid?> BranchAsync(IDataStore data, Guid id, CancellationToken ct)
        => PurchaseReturnSchema.BranchAsync(data, id, ct);

    /// <summary>
    /// Yields a single design. It is built with Page(false), so it uses the return labels rather
    /// than the credit-note ones.
    /// </summary>
    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        yield return new FactoryDesign("devolucion-proveedor-hoja-carta", "Devolución a proveedor en hoja carta",
            "La devolución o anulación de compra en hoja carta, para entregarla al proveedor con la mercancía.", SourceKey, PurchaseReturnSchema.Page(false));
    }
}
