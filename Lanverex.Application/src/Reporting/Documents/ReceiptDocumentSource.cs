/*
 * Turns a stored cash receipt into printable data and supplies the built-in layouts that print it.
 * GetAsync loads the receipt by id and adds what applies to its purpose: the customer's name and
 * document, the account balance for credit payments, and the layaway for layaway payments. It also
 * adds the branch frame, and it packs all of this into a ReceiptPrint. Schema maps that record to
 * named fields, and the layouts refer to those names in {placeholders} and in their when:
 * conditions. FindAsync resolves a typed number to an id, and FactoryDesigns offers two roll
 * tickets and one letter page, built by Ticket and Page.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// Parts that don't apply to the receipt stay null: the customer, the balance and the layaway.
/// </summary>
public sealed record ReceiptPrint(
    CashReceipt Receipt,
    string? CustomerName,
    string? CustomerDocument,
    decimal? CreditBalance,
    Layaway? Layaway,
    DocumentFrame Frame);

/// <summary>
/// Recibo de caja: abono a cartera y a apartado y venta de tarjeta regalo.
/// </summary>
public sealed class ReceiptDocumentSource(IDataStore data, DocumentFrameService frames)
    : DocumentSource<ReceiptPrint>
{
    /// <summary>Clave estable con la que el diseño hace referencia a este documento.</summary>
    public const string SourceKey = "doc:recibo";

    protected override string Key => SourceKey;
    protected override string Name => "Recibo de caja";
    protected override string Description => "Abonos a cartera y a apartados y venta de tarjetas regalo, con el saldo que queda.";
    protected override string Group => "Caja";


    /// <summary>
    /// The field keys are the names the layouts use in braces and in when: conditions, so renaming
    /// a key here means changing every layout that uses it. Change maps to null unless it is
    /// positive, so a zero change gives the Cambio field no value.
    /// </summary>
    protected override DocumentSchema<ReceiptPrint> Schema { get; } =
        new DocumentSchema<ReceiptPrint>()
        .Frame(x => x.Frame)
        .Text("Numero", "Número", x => x.Receipt.Number)
        .DateTime("Fecha", "Fecha y hora", x => x.Frame.Local(x.Receipt.IssuedUtc))
        .Text("Usuario", "Quien recibe", x => x.Receipt.UserName)
        .Text("Cliente", "Cliente", x => x.CustomerName)
        .Text("ClienteDocumento", "Documento del cliente", x => x.CustomerDocument)
        .Text("Concepto", "Concepto (abono, apartado, tarjeta regalo)", x => CommercialService.PurposeLabel(x.Receipt.Purpose))
        .Text("DocumentoAbonado", "Documento al que se abona", x => x.Receipt.TargetNumber)
        .Money("Valor", "Valor", x => x.Receipt.Amount)
        .Text("Medio", "Medio de pago", x => x.Receipt.MethodName)
        .Money("Recibido", "Recibido", x => x.Receipt.Tendered)
        .Money("Cambio", "Cambio", x => x.Receipt.Change > 0 ? x.Receipt.Change : null)
        .Text("Referencia", "Referencia del pago", x => x.Receipt.Reference)
        .Text("Nota", "Nota", x => x.Receipt.Note)
        // El saldo que quedó después del abono.
        .Money("SaldoPendiente", "Saldo pendiente del cliente (abono a cartera)", x => x.CreditBalance)
        .Money("TotalApartado", "Total del apartado", x => x.Layaway?.Total)
        .Money("AbonadoApartado", "Abonado al apartado", x => x.Layaway?.Paid)
        .Money("SaldoApartado", "Saldo del apartado", x => x.Layaway?.Balance);

    /// <summary>
    /// Returns null when no receipt has this id. Otherwise it runs up to four lookups, each guarded
    /// by the receipt's own data, and then builds the frame for the receipt's branch.
    /// </summary>
    protected override async Task<ReceiptPrint?> GetAsync(Guid id, DocumentLoadOptions options, CancellationToken ct)
    {
        var receipt = await data.FirstOrDefaultAsync(data.Query<CashReceipt>().Where(x => x.Id == id), ct);
        if (receipt is null) return null;

        // A receipt without CustomerId leaves the name, the document and the balance empty.
        var customer = receipt.CustomerId is { } cid
            ? await data.FirstOrDefaultAsync(data.Query<Customer>().Where(c => c.Id == cid), ct) : null;

        decimal? balance = null;
        // The balance is computed only for credit payments with a known customer. It sums the
        // Signed value of every entry in that customer's account as stored when the document
        // loads. For example, entries of +100 and -40 give 60.
        if (receipt.Purpose == ReceiptPurpose.CreditPayment && customer is not null)
        {
            var entries = await data.ListAsync(data.Query<AccountEntry>().Where(e => e.CustomerId == customer.Id), ct);
            balance = entries.Sum(e => e.Signed);
        }

        // The layaway is looked up only when the purpose is a layaway payment and TargetId is set.
        // If it isn't found, the three layaway fields stay null.
        var layaway = receipt.Purpose == ReceiptPurpose.LayawayPayment && receipt.TargetId is { } lid
            ? await data.FirstOrDefaultAsync(data.Query<Layaway>().Where(l => l.Id == lid), ct)
            : null;

        // The first argument is passed as null, so the frame depends only on the receipt's branch
        // here.
        var frame = await frames.BuildAsync(null, receipt.BranchId, ct);
        return new ReceiptPrint(receipt, customer?.Name, customer?.DocumentNumber, balance, layaway, frame);
    }

    /// <summary>
    /// A trimmed number must match exactly. A blank or whitespace number returns the most recently
    /// issued receipt instead. The cast to Guid? makes the result null when nothing matches, rather
    /// than an empty Guid.
    /// </summary>
    public override async Task<Guid?> FindAsync(string number, CancellationToken ct = default)
    {
        var q = data.Query<CashReceipt>();
        if (!string.IsNullOrWhiteSpace(number))
        {
            var clean = number.Trim();
            return await data.FirstOrDefaultAsync(q.Where(r => r.Number == clean).Select(r => (Guid?)r.Id), ct);
        }
        return await data.FirstOrDefaultAsync(q.OrderByDescending(r => r.IssuedUtc).Select(r => (Guid?)r.Id), ct);
    }

    /// <summary>
    /// All three designs carry SourceKey, and that key binds them to this source's fields.
    /// </summary>
    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        yield return new("recibo-80", "Recibo de caja 80 mm", "El recibo de caja en rollo de 80 mm.", SourceKey, Ticket(80));
        yield return new("recibo-58", "Recibo de caja 58 mm", "El recibo de caja en rollo de 58 mm.", SourceKey, Ticket(58));
        yield return new("recibo-hoja-carta", "Recibo de caja en hoja", "El recibo de caja en hoja carta, para PDF o impresora de hojas.", SourceKey, Page());
    }

    /// <summary>
    /// Builds a roll ticket for the given paper width in millimetres. Bands opened with when:
    /// depend on the named field, and the unconditional Detail band after the customer line resumes
    /// the always-printed body. VALOR is set bold, 3 points above the base font size.
    /// </summary>
    internal static ReportLayout Ticket(int paperMm)
    {
        var b = LayoutBuilder.Roll(paperMm);
        DocumentHeaders.RollHeader(b);
        b.Band(ReportBandKind.Detail);
        b.Text("RECIBO DE CAJA", bold: true, align: ReportTextAlign.Center);
        b.Text("No. {Numero}", bold: true, align: ReportTextAlign.Center);
        b.Pair("{Fecha}", "{Usuario}");

        b.Band(ReportBandKind.Detail, when: "Cliente").Pair("Cliente: {Cliente}", "{ClienteDocumento}");
        b.Band(ReportBandKind.Detail);
        b.Separator(1.2);
        b.Pair("{Concepto}", "{DocumentoAbonado}");
        b.Pair("VALOR", "{Valor}", true, b.FontSize + 3, null, 0.55);
        b.Pair("{Medio}", "{Recibido}");

        b.Band(ReportBandKind.Detail, when: "Referencia").Pair("  Referencia", "{Referencia}");
        b.Band(ReportBandKind.Detail, when: "Cambio").Pair("Cambio", "{Cambio}", bold: true);
        b.Band(ReportBandKind.Detail, when: "Nota").Text("Nota: {Nota}");

        b.Band(ReportBandKind.Detail, when: "SaldoPendiente").Pair("Saldo pendiente", "{SaldoPendiente}");
        b.Band(ReportBandKind.Detail, when: "TotalApartado").Pair("Total del apartado", "{TotalApartado}")
            .Pair("Abonado", "{AbonadoApartado}").Pair("Saldo", "{SaldoApartado}", bold: true);

        // The barcode of the receipt number takes the smaller of the layout width and 56. A
        // narrower roll therefore uses its full width, and a wider one is limited to 56.
        b.Band(ReportBandKind.ReportFooter).Barcode("Numero", height: 10, width: Math.Min(b.Width, 56));
        DocumentHeaders.RollFooter(b);
        return b.Build();
    }

    /// <summary>
    /// Builds the letter-page version, with columns given as fractions of the usable width w.
    /// Labels start at 62% of the width and span 20%. Values start at 82%, span the last 18% and
    /// are right-aligned. Cells with null text and a key bind to that field.
    /// </summary>
    internal static ReportLayout Page()
    {
        var b = LayoutBuilder.Page(ReportPageSize.Letter);
        var w = b.Width;
        DocumentHeaders.PageHeader(b, "RECIBO DE CAJA", "No. {Numero}");

        // The concept cell spans 0–60%, which leaves a 2% gap before the Valor label at 62%.
        b.Band(ReportBandKind.Detail).Space(3)
            .Cells(new Cell(0, w * 0.62, "Recibimos de: {Cliente}", bold: true, grow: true),
                   new Cell(w * 0.62, w * 0.38, "Fecha: {Fecha}", align: ReportTextAlign.Right))
            .Cells(new Cell(0, w * 0.62, "Documento: {ClienteDocumento}"),
                   new Cell(w * 0.62, w * 0.38, "Recibe: {Usuario}", align: ReportTextAlign.Right))
            .Space(3).Separator()
            .Cells(new Cell(0, w * 0.6, "Concepto: {Concepto} {DocumentoAbonado}", grow: true),
                   new Cell(w * 0.62, w * 0.2, "Valor", bold: true, size: 12),
                   new Cell(w * 0.82, w * 0.18, null, "Valor", ReportTextAlign.Right, bold: true, size: 12))
            .Cells(new Cell(0, w * 0.62, "Medio de pago: {Medio}"),
                   new Cell(w * 0.62, w * 0.2, "Recibido"),
                   new Cell(w * 0.82, w * 0.18, null, "Recibido", ReportTextAlign.Right));

        b.Band(ReportBandKind.Detail, when: "Referencia").Text("Referencia: {Referencia}");
        b.Band(ReportBandKind.Detail, when: "Cambio").Cells(new Cell(w * 0.62, w * 0.2, "Cambio"),
            new Cell(w * 0.82, w * 0.18, null, "Cambio", ReportTextAlign.Right));
        b.Band(ReportBandKind.Detail, when: "Nota").Text("Nota: {Nota}");

        // These conditional rows reuse the same label and value columns as the body above, so
        // their amounts line up under Valor.
        b.Band(ReportBandKind.Detail, when: "SaldoPendiente").Cells(
            new Cell(w * 0.62, w * 0.2, "Saldo pendiente"),
            new Cell(w * 0.82, w * 0.18, null, "SaldoPendiente", ReportTextAlign.Right));
        b.Band(ReportBandKind.Detail, when: "TotalApartado")
            .Cells(new Cell(w * 0.62, w * 0.2, "Total del apartado"), new Cell(w * 0.82, w * 0.18, null, "TotalApartado", ReportTextAlign.Right))
            .Cells(new Cell(w * 0.62, w * 0.2, "Abonado"), new Cell(w * 0.82, w * 0.18, null, "AbonadoApartado", ReportTextAlign.Right))
            .Cells(new Cell(w * 0.62, w * 0.2, "Saldo", bold: true), new Cell(w * 0.82, w * 0.18, null, "SaldoApartado", ReportTextAlign.Right, bold: true));

        // Leaves 18 units of space, then draws two signature lines labelled Recibe and Entrega, at
        // 0% and 55% of the width.
        b.Band(ReportBandKind.ReportFooter).Space(18)
            .Cells(new Cell(0, w * 0.4, "______________________________"),
                   new Cell(w * 0.55, w * 0.45, "______________________________"))
            .Cells(new Cell(0, w * 0.4, "Recibe"),
                   new Cell(w * 0.55, w * 0.45, "Entrega"));
        // The business footer is centred, and it prints only under the PieNegocio condition.
        b.Band(ReportBandKind.ReportFooter, when: "PieNegocio").Space(3).Field("PieNegocio", align: ReportTextAlign.Center);
        DocumentHeaders.PageFooter(b);
        return b.Build();
    }
}
