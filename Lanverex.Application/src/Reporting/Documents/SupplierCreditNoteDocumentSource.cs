using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// The nota crédito de proveedor — the supplier's credit note in Spanish — with its concept, values
/// and how it was settled. Built on the purchase-return schema.
/// </summary>
public sealed class SupplierCreditNoteDocumentSource(PurchaseReturnService returns, DocumentFrameService frames, IDataStore data) : DocumentSource<PurchaseReturnPrint>
{
    /// <summary>The stable key of this document source.</summary>
    public const string SourceKey = "doc:nota-credito-proveedor";

    /// <inheritdoc />
    protected override string Key => SourceKey;

    /// <inheritdoc />
    protected override string Name => "Nota crédito de proveedor";

    /// <inheritdoc />
    protected override string Description => "Una nota crédito del proveedor con su concepto, valores y cómo se compensó.";

    /// <inheritdoc />
    protected override string Group => "Compras";

    /// <inheritdoc />
    protected override ReportPageSize DefaultPage => ReportPageSize.Letter;

    /// <inheritdoc />
    protected override DocumentSchema<PurchaseReturnPrint> Schema { get; } = PurchaseReturnSchema.Build();

    /// <inheritdoc />
    protected override Task<PurchaseReturnPrint?> GetAsync(Guid id, DocumentLoadOptions options, CancellationToken ct) =>
        PurchaseReturnSchema.LoadAsync(returns, frames, data, id, creditNote: true, ct);

    /// <inheritdoc />
    public override Task<Guid?> FindAsync(string number, CancellationToken ct = default) =>
        PurchaseReturnSchema.FindAsync(data, number, creditNote: true, ct);

    /// <inheritdoc />
    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        // The page comes from the shared purchase-return design with the supplier flag set, the
        // same flag GetAsync and FindAsync pass, so the layout's fields match what this source
        // loads. Keep the three flags in step. The design is tied to SourceKey, so changing that
        // constant moves the design to another source.
        yield return new FactoryDesign(
            "nota-credito-proveedor-hoja-carta",
            "Nota crédito de proveedor en hoja carta",
            "La nota crédito del proveedor en hoja carta, con su concepto y valores.",
            SourceKey,
            PurchaseReturnSchema.Page(creditNote: true));
    }
}
