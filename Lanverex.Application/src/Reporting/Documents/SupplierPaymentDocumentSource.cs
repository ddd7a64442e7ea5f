/*
 * Builds the printable outflow voucher for a supplier payment. GetAsync loads the payment from the
 * payables service, reads the supplier's tax id from the data store and bundles both with a
 * document frame into a SupplierPaymentPrint. The schema maps that record to named fields such as
 * Numero, Valor and ProveedorNit. FindAsync turns a typed number into a payment id, or picks the
 * newest payment when no number is given. The factory design lays out a letter page through
 * SingleValuePage, whose braced placeholders, like {Proveedor}, name schema fields.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>The pago a proveedor with the supplier's document number.</summary>
public sealed record SupplierPaymentPrint(SupplierPaymentDto Payment, string? SupplierTaxId, DocumentFrame Frame);

/// <summary>
/// The comprobante de egreso of a supplier payment: the outflow, its method, its reference and who
/// logged it.
/// </summary>
public sealed class SupplierPaymentDocumentSource(PayablesService payables, DocumentFrameService frames, IDataStore data) : DocumentSource<SupplierPaymentPrint>
{
    /// <summary>The stable key of this document source.</summary>
    public const string SourceKey = "doc:pago-proveedor";

    /// <inheritdoc />
    protected override string Key => SourceKey;

    /// <inheritdoc />
    protected override string Name => "Pago a proveedor";

    /// <inheritdoc />
    protected override string Description => "El comprobante de egreso de un pago a un proveedor: valor, medio de pago y referencia.";

    /// <inheritdoc />
    protected override string Group => "Compras";

    /// <inheritdoc />
    protected override ReportPageSize DefaultPage => ReportPageSize.Letter;

    /// <inheritdoc />
    protected override DocumentSchema<SupplierPaymentPrint> Schema { get; } = new DocumentSchema<SupplierPaymentPrint>()
        .Frame(x => x.Frame)
        .Text("Titulo", "Título", _ => "COMPROBANTE DE EGRESO")
        .Text("Numero", "Número", x => x.Payment.Number)
        .DateTime("Fecha", "Fecha y hora", x => x.Frame.Local(x.Payment.OccurredUtc))
        .Text("Registro", "Registró", x => x.Payment.User)
        .Text("Proveedor", "Proveedor", x => x.Payment.Supplier)
        .Text("ProveedorNit", "NIT del proveedor", x => x.SupplierTaxId)
        .Text("Medio", "Medio de pago", x => x.Payment.MethodName)
        .Text("Referencia", "Referencia", x => x.Payment.Reference)
        .Text("Concepto", "Concepto", _ => "Pago a proveedor")
        .Money("Valor", "Valor pagado", x => x.Payment.Amount)
        .Text("Observaciones", "Observaciones", x => x.Payment.Notes);

    /// <inheritdoc />
    protected override async Task<SupplierPaymentPrint?> GetAsync(Guid id, DocumentLoadOptions options, CancellationToken ct)
    {
        var payment = await payables.GetSupplierPaymentAsync(id, ct);
        // A missing payment yields null instead of an exception, so the caller can treat the id as
        // not found.
        if (payment is null)
        {
            return null;
        }
        // The tax id is projected from the supplier with the payment's SupplierId. If no supplier
        // row matches, taxId is null and so is the ProveedorNit field.
        var taxId = await data.FirstOrDefaultAsync(
            data.Query<Supplier>().Where(s => s.Id == payment.SupplierId).Select(s => s.TaxId), ct);
        // The frame is built only after the payment is found, so an unknown id skips that work.
        return new SupplierPaymentPrint(payment, taxId, await frames.BuildAsync(ct: ct));
    }

    /// <inheritdoc />
    /// <remarks>No number → the latest payment; a number → the one with that number.</remarks>
    public override async Task<Guid?> FindAsync(string number, CancellationToken ct = default)
    {
        var query = data.Query<SupplierPayment>();
        // Empty or whitespace-only input counts as no number.
        if (!string.IsNullOrWhiteSpace(number))
        {
            // Trimming lets " 123 " match a stored "123". Apart from that, the match is exact.
            var wanted = number.Trim();
            // The cast to Guid? makes a non-match come back as null rather than Guid.Empty.
            return await data.FirstOrDefaultAsync(query.Where(x => x.Number == wanted).Select(x => (Guid?)x.Id), ct);
        }
        // Ordering by OccurredUtc descending puts the newest payment first. With payments at 09:00
        // and 14:00, the 14:00 one is returned.
        return await data.FirstOrDefaultAsync(query.OrderByDescending(x => x.OccurredUtc).Select(x => (Guid?)x.Id), ct);
    }

    /// <inheritdoc />
    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        // The two trailing strings go into the params array and become the signature captions.
        yield return new FactoryDesign(
            "pago-proveedor-hoja-carta",
            "Comprobante de egreso en hoja carta",
            "El pago a proveedor en hoja carta, con espacio para firmas.",
            SourceKey,
            SingleValuePage("Pagado a: {Proveedor}", "NIT: {ProveedorNit}", "Medio: {Medio}", "Referencia: {Referencia}", "Valor", "Elaboró", "Recibí conforme"));
    }

    internal static ReportLayout SingleValuePage(
        string party,
        string partyDocument,
        string detail,
        string reference,
        string valueField,
        params string[] signatures)
    {
        var layout = LayoutBuilder.Page(ReportPageSize.Letter);
        // Columns below are fractions of this width. With a width of 500, the concept column spans
        // 0–350 and the value column 350–500.
        var width = layout.Width;
        DocumentHeaders.PageHeader(layout, "{Titulo}", "No. {Numero}");
        SheetLayout.Info(layout,
        [
            new(party, "Fecha: {Fecha}", null),
            new(partyDocument, "Registró: {Registro}", null),
            new(detail, reference, null),
        ]);
        // The first row passes literal captions as text. The second row binds fields through the
        // fourth argument, so it prints each payment's concept and amount.
        layout.Band(ReportBandKind.Detail)
            .Space(4)
            .Cells(
            [
                new Cell(0, width * 0.7, "Concepto", null, ReportTextAlign.Left, bold: true, size: 9),
                new Cell(width * 0.7, width * 0.3, "Valor", null, ReportTextAlign.Right, bold: true, size: 9)
            ])
            .Separator()
            .Cells(
            [
                new Cell(0, width * 0.7, null, "Concepto", ReportTextAlign.Left, size: 9, grow: true),
                new Cell(width * 0.7, width * 0.3, null, valueField, ReportTextAlign.Right, size: 9)
            ])
            .Separator(1.5);
        // With only one amount on the document, the total repeats the same value field as the
        // single detail row.
        SheetLayout.Total(layout, "TOTAL", valueField, bold: true);
        SheetLayout.Notes(layout, "Observaciones");
        SheetLayout.Signatures(layout, signatures);
        SheetLayout.Footer(layout);
        return layout.Build();
    }
}
