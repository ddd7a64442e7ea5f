/*
 * Builds the blind closing count document. The source plugs into the shared cash document base
 * with its own key, name and description, and sets Blind to true. It offers two factory designs
 * that differ only in roll width. Ticket assembles one roll layout as an ordered stack of bands: a
 * title and shift header, the denomination section from the base, one line per counted payment
 * method, signature lines and the roll footer.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// El conteo del cierre ciego: lo que la cajera entrega y cuenta, sin lo
/// esperado por la caja.
/// </summary>
public sealed class CashCountDocumentSource : CashDocumentSource
{
    /// <summary>
    /// Key returns this same value, and each factory design is stamped with it, which ties those
    /// designs to this source.
    /// </summary>
    public const string SourceKey = "doc:caja-conteo";

    public CashCountDocumentSource(CashService cash, DocumentFrameService frames, IDataStore data)
        : base(cash, frames, data) { }

    protected override string Key => SourceKey;
    protected override string Name => "Conteo de caja (cierre ciego)";
    protected override string Description => "Lo que el cajero entrega al cerrar: billetes y monedas y lo contado de cada medio, sin lo esperado.";
    protected override bool Blind => true;

    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        yield return new FactoryDesign("caja-conteo-80", "Conteo de caja 80 mm", "El conteo de caja en rollo de 80 mm.", SourceKey, Ticket(80));
        yield return new FactoryDesign("caja-conteo-58", "Conteo de caja 58 mm", "El conteo de caja en rollo de 58 mm.", SourceKey, Ticket(58));
    }

    internal static ReportLayout Ticket(int paperMm)
    {
        // The builder holds the paper width, and FontSize below is read from it, so the title is
        // always three points larger than the builder's base size.
        var b = LayoutBuilder.Roll(paperMm);
        DocumentHeaders.RollHeader(b);

        b.Band(ReportBandKind.PageHeader)
            .Text("CONTEO DE CAJA", b.FontSize + 3, bold: true, align: ReportTextAlign.Center);
        b.Band(ReportBandKind.PageHeader, when: "NumeroZ")
            .Text("Cierre {NumeroZ}", align: ReportTextAlign.Center);
        b.Band(ReportBandKind.PageHeader)
            .Pair("Caja", "{Caja}")
            .Pair("Cajero", "{Cajero}")
            .Pair("Turno", "{Apertura} {AbiertoPor}");
        b.Band(ReportBandKind.PageHeader, when: "Cierre")
            .Pair("Cierre", "{Cierre}");

        Denominations(b);

        // The separator sits in the list header, so it appears once above the counted rows rather
        // than between them.
        b.Band(ReportBandKind.ListHeader, list: "Conteos").Separator();
        b.Band(ReportBandKind.Detail, list: "Conteos")
            .Pair("{Medio} contado", "{ContadoTexto}", bold: true);

        // Deja espacio para las firmas de quien entrega y quien recibe.
        b.Band(ReportBandKind.ReportFooter)
            .Space(4)
            .Text("Entrega: ____________________")
            .Space(4)
            .Text("Recibe: ____________________");
        DocumentHeaders.RollFooter(b);
        return b.Build();
    }
}
