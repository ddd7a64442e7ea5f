/*
 * Builds the X and Z cash report document. Like the blind count, it plugs into the shared cash
 * base and offers the same roll layout at 80 and 58 mm, but here Blind is false. The layout stacks
 * a header with title, shift and totals, then lists for payment methods, taxes and counts, then
 * other currencies and denominations. An optional footer covers offline sales made after the
 * close, followed by a signature line. Several bands carry a when condition naming a data field,
 * so optional lines such as the fiscal Z or the ICL total depend on the loaded data.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// El informe de caja del cierre: la X parcial y la Z definitiva, con
/// ventas, devoluciones, medios de pago, impuestos, entradas, salidas y
/// lo contado.
/// </summary>
public sealed class CashReportDocumentSource : CashDocumentSource
{
    public const string SourceKey = "doc:caja-informe";

    public CashReportDocumentSource(CashService cash, DocumentFrameService frames, IDataStore data)
        : base(cash, frames, data) { }

    protected override string Key => SourceKey;
    protected override string Name => "Informe X y Z de caja";
    protected override string Description => "Ventas, devoluciones, medios de pago, impuestos, entradas, salidas y lo contado del turno.";
    protected override bool Blind => false;

    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        yield return new FactoryDesign("caja-informe-80", "Informe X y Z 80 mm", "El informe de caja en rollo de 80 mm.", SourceKey, Ticket(80));
        yield return new FactoryDesign("caja-informe-58", "Informe X y Z 58 mm", "El informe de caja en rollo de 58 mm.", SourceKey, Ticket(58));
    }

    internal static ReportLayout Ticket(int paperMm)
    {
        var b = LayoutBuilder.Roll(paperMm);
        DocumentHeaders.RollHeader(b);

        // The title is a data field, not fixed text, so one layout serves both the partial X and
        // the final Z report.
        b.Band(ReportBandKind.PageHeader)
            .Text("{Titulo}", b.FontSize + 3, bold: true, align: ReportTextAlign.Center)
            .Pair("Caja", "{Caja}")
            .Pair("Apertura", "{Apertura} {AbiertoPor}");
        b.Band(ReportBandKind.PageHeader, when: "Cierre")
            .Pair("Cierre", "{Cierre} {CerradoPor}");

        b.Band(ReportBandKind.PageHeader)
            .Pair("Generado", "{Generado}")
            .Separator()
            .Pair("Ventas ({CantidadVentas})", "{Ventas}")
            .Pair("Devoluciones ({CantidadDevoluciones})", "-{Devoluciones}")
            .Pair("Descuentos", "{Descuentos}")
            .Pair("Base", "{Base}")
            .Pair("Impuestos", "{Impuestos}");
        b.Band(ReportBandKind.PageHeader, when: "ICL")
            .Pair("ICL licores", "{ICL}");
        b.Band(ReportBandKind.PageHeader)
            .Pair("TOTAL NETO", "{TotalNeto}", bold: true)
            .Pair("  Documentos POS", "{DocumentosPOS}")
            .Pair("  Documentos electrónicos", "{DocumentosElectronicos}");

        b.Band(ReportBandKind.ListHeader, list: "Medios")
            .Separator().Text("Medios de pago", bold: true, align: ReportTextAlign.Left);
        b.Band(ReportBandKind.Detail, list: "Medios").Pair("{Medio}", "{Valor}");

        b.Band(ReportBandKind.ListHeader, list: "Impuestos").Text("Impuestos", bold: true, align: ReportTextAlign.Left);
        // Two detail bands with opposite conditions split the tax rows. ICL rows show only the
        // value, while the others show base and value, with rightShare 0.6 given to the right
        // column.
        b.Band(ReportBandKind.Detail, list: "Impuestos", when: "EsICL")
            .Pair("{Impuesto}", "{Valor}");
        b.Band(ReportBandKind.Detail, list: "Impuestos", when: "!EsICL")
            .Pair("{Impuesto}", "{Base} / {Valor}", rightShare: 0.6);
        b.Band(ReportBandKind.ListFooter, list: "Impuestos").Separator();

        // These Conteos list headers print before the counted rows and lay out how the expected
        // cash is reached: starting base, fiscal Z, entries, exits, voided sales marked as not
        // adding, and the expected cash.
        b.Band(ReportBandKind.ListHeader, list: "Conteos")
            .Pair("Base inicial", "{BaseInicial}");
        b.Band(ReportBandKind.ListHeader, list: "Conteos", when: "ZFiscal")
            .Pair("Z de la impresora fiscal", "{ZFiscal}");
        b.Band(ReportBandKind.ListHeader, list: "Conteos")
            .Pair("Entradas", "{Entradas}")
            .Pair("Salidas", "-{Salidas}");
        b.Band(ReportBandKind.ListHeader, list: "Conteos", when: "CantidadAnuladas")
            .Pair("Anuladas ({CantidadAnuladas}, no suman)", "{Anuladas}");
        b.Band(ReportBandKind.ListHeader, list: "Conteos")
            .Pair("Efectivo esperado", "{EfectivoEsperado}", bold: true);
        // Each counted row produces two lines: the counted amount, then the result with its
        // difference text.
        b.Band(ReportBandKind.Detail, list: "Conteos")
            .Pair("{Medio} contado", "{ContadoTexto}");
        b.Band(ReportBandKind.Detail, list: "Conteos")
            .Pair("  {Resultado}", "{DiferenciaTexto}");

        b.Band(ReportBandKind.Detail, list: "OtrasMonedas")
            .Pair("Efectivo {Moneda} esperado", "{Esperado}", bold: true);

        Denominations(b);

        b.Band(ReportBandKind.ReportFooter, when: "VentasSinConexion")
            .Separator()
            .Text("Diferencia posterior al cierre", bold: true, align: ReportTextAlign.Left)
            .Pair("Ventas sin conexión ({VentasSinConexion})", "{VentasSinConexionValor}")
            .Pair("  En efectivo", "{VentasSinConexionEfectivo}");

        b.Band(ReportBandKind.ReportFooter)
            .Space(4)
            .Text("Firma: ____________________");

        DocumentHeaders.RollFooter(b);
        return b.Build();
    }
}
