/*
 * Turns a manually recorded debt into a printable document. The schema maps each template field
 * name to a value read from a ManualDebtPrint. GetAsync loads the debt view together with the
 * shared frame. FindAsync turns a typed number into an id, or falls back to the newest debt.
 * FactoryDesigns yields one letter-size layout. The Receivable flag picks the title, party label
 * and concept, so one source serves both customer and supplier debts.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// La cuenta por cobrar o por pagar manual — una deuda registrada a mano para un cliente
/// (por cobrar) o un proveedor (por pagar).
/// </summary>
public sealed class ManualDebtDocumentSource(ManualDebtService debts, DocumentFrameService frames, IDataStore data)
    : DocumentSource<ManualDebtPrint>
{
    private readonly ManualDebtService debts = debts;
    private readonly DocumentFrameService frames = frames;
    private readonly IDataStore data = data;

    /// <summary>
    /// Public so that other code can refer to this source; the factory design below passes it as
    /// its source key.
    /// </summary>
    public const string SourceKey = "doc:deuda-manual";

    protected override string Key => SourceKey;
    protected override string Name => "Cuenta por cobrar o por pagar manual";
    protected override string Description => "Una deuda registrada a mano para un cliente (por cobrar) o un proveedor (por pagar).";
    protected override string Group => "Compras";
    protected override ReportPageSize DefaultPage => ReportPageSize.Letter;

    /// <summary>
    /// Starts from the shared frame fields read through x.Frame, then adds the debt fields whose
    /// names the layout placeholders such as {Tercero} or {Vence} use. Dates become midnight
    /// DateTime values, and Vence stays null when the debt has no due date.
    /// </summary>
    protected override DocumentSchema<ManualDebtPrint> Schema { get; } = DocumentFrameFields.Frame(new DocumentSchema<ManualDebtPrint>(), x => x.Frame)
        .Text("Titulo", "Título", x => x.Receivable ? "DEUDA DE CLIENTE" : "DEUDA CON PROVEEDOR")
        .Text("Numero", "Número", x => x.Debt.Number)
        .Bool("EsPorCobrar", "Es por cobrar (cliente)", x => x.Receivable)
        .Text("EtiquetaTercero", "«Cliente» o «Proveedor»", x => x.Receivable ? "Cliente" : "Proveedor")
        .Text("Tercero", "Cliente o proveedor", x => x.Debt.PartyName)
        .Text("TerceroDocumento", "Documento del cliente o proveedor", x => x.Debt.PartyDocument)
        .Date("FechaDeuda", "Fecha de la deuda", x => x.Debt.Date.ToDateTime(TimeOnly.MinValue))
        .Date("Vence", "Vencimiento", x => x.Debt.DueOn?.ToDateTime(TimeOnly.MinValue))
        .DateTime("Fecha", "Fecha y hora de registro", x => x.Frame.Local(x.Debt.CreatedUtc))
        .Text("Referencia", "Referencia", x => x.Debt.Reference)
        .Text("Concepto", "Concepto", x => x.Receivable ? "Deuda registrada en cuentas por cobrar" : "Deuda registrada en cuentas por pagar")
        .Money("Valor", "Valor", x => x.Debt.Amount)
        .Text("Registro", "Registró", x => x.Debt.User)
        .Text("Observaciones", "Observaciones", x => x.Debt.Notes);

    protected override async Task<ManualDebtPrint?> GetAsync(Guid id, DocumentLoadOptions? options, CancellationToken ct)
    {
        // Checking existence first makes an unknown id return null before the debt service or the
        // frame build is called.
        if (!await data.AnyAsync(data.Query<ManualDebt>().Where(d => d.Id == id), ct))
            return null;

        var view = await debts.GetAsync(id, ct);
        var frame = await frames.BuildAsync(ct: ct);
        return new ManualDebtPrint(view, frame);
    }

    public override async Task<Guid?> FindAsync(string? number, CancellationToken ct = default)
    {
        var query = data.Query<ManualDebt>();
        // A null or whitespace number means no filter, so the newest debt by creation time is
        // returned instead.
        if (!string.IsNullOrWhiteSpace(number))
        {
            var n = number.Trim();
            // Casting to Guid? makes a missing match come back as null rather than an empty Guid.
            return await data.FirstOrDefaultAsync(query.Where(x => x.Number == n).Select(x => (Guid?)x.Id), ct);
        }

        return await data.FirstOrDefaultAsync(query.OrderByDescending(x => x.CreatedUtc).Select(x => (Guid?)x.Id), ct);
    }

    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        // Reuses the single-value page from the supplier payment source, filled with this schema's
        // placeholders and two signature labels.
        yield return new FactoryDesign(
            "deuda-manual-hoja-carta",
            "Deuda manual en hoja carta",
            "La cuenta por cobrar o por pagar registrada a mano, en hoja carta.",
            SourceKey,
            SupplierPaymentDocumentSource.SingleValuePage(
                "{EtiquetaTercero}: {Tercero}", "Documento: {TerceroDocumento}",
                "Fecha de la deuda: {FechaDeuda} · Vence: {Vence}",
                "Referencia: {Referencia}", "Valor", ["Elaboró", "Aceptó"]));
    }
}
