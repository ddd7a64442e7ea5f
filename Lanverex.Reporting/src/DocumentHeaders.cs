using Lanverex.Contracts;

namespace Lanverex.Reporting;

/// <summary>
/// Encabezado y pie comunes de los documentos, sobre los campos de <see cref="DocumentFrameFields"/>:
/// en rollo, el bloque centrado del negocio; en hoja, el negocio a la izquierda y el título y el
/// número del documento a la derecha. Cada renglón va en su banda con condición, así un dato vacío
/// no deja hueco.
/// </summary>
public static class DocumentHeaders
{
    /// <summary>Logo, nombre, razón social (si difiere), NIT, régimen, calidades, nota, sede, dirección, teléfono y encabezado libre.</summary>
    public static void RollHeader(LayoutBuilder b)
    {
        b.Band(ReportBandKind.PageHeader, when: "Logo").Image("Logo");
        b.Band(ReportBandKind.PageHeader).Field("Negocio", size: b.FontSize + 2, bold: true, align: ReportTextAlign.Center);
        b.Band(ReportBandKind.PageHeader, when: "RazonSocial!={Negocio}").Field("RazonSocial", align: ReportTextAlign.Center);
        foreach (var field in new[] { "Nit", "Regimen", "Calidades", "NotaImpuestos" })
            b.Band(ReportBandKind.PageHeader, when: field).Field(field, align: ReportTextAlign.Center);
        b.Band(ReportBandKind.PageHeader, when: "Sede").Text("Sede {Sede}", bold: true, align: ReportTextAlign.Center);
        b.Band(ReportBandKind.PageHeader, when: "Direccion").Field("Direccion", align: ReportTextAlign.Center);
        b.Band(ReportBandKind.PageHeader, when: "Telefono").Text("Tel. {Telefono}", align: ReportTextAlign.Center);
        b.Band(ReportBandKind.PageHeader, when: "EncabezadoNegocio").Field("EncabezadoNegocio", align: ReportTextAlign.Center);
        b.Band(ReportBandKind.PageHeader).Separator();
    }

    /// <summary>La línea de cierre de la marca y el crédito del software, al final del rollo.</summary>
    public static void RollFooter(LayoutBuilder b)
    {
        b.Band(ReportBandKind.PageFooter, when: "PieMarca").Field("PieMarca", align: ReportTextAlign.Center);
        b.Band(ReportBandKind.PageFooter, when: "Software").Field("Software", size: b.FontSize - 1.5, align: ReportTextAlign.Center);
    }

    /// <summary>Hoja: logo, negocio y sus datos a la izquierda; <paramref name="title"/> y <paramref name="number"/> a la derecha.</summary>
    public static void PageHeader(LayoutBuilder b, string title, string number)
    {
        var w = b.Width;
        b.Band(ReportBandKind.PageHeader, when: "Logo")
            .Element(new ReportElement { Kind = ReportElementKind.Image, Field = "Logo", X = 0, Y = 0, Width = 40, Height = 16 }, newRow: true)
            .Space(1);
        b.Band(ReportBandKind.PageHeader)
            .Cells(new Cell(0, w * 0.6, null, "Negocio", bold: true, size: 12, grow: true),
                   new Cell(w * 0.6, w * 0.4, title, bold: true, size: 12, align: ReportTextAlign.Right, grow: true))
            .Cells(new Cell(0, w * 0.6, null, "Nit"),
                   new Cell(w * 0.6, w * 0.4, number, bold: true, align: ReportTextAlign.Right));
        b.Band(ReportBandKind.PageHeader, when: "RazonSocial!={Negocio}").Field("RazonSocial", size: 8);
        foreach (var field in new[] { "Regimen", "Calidades", "Direccion", "Correo", "EncabezadoNegocio" })
            b.Band(ReportBandKind.PageHeader, when: field).Field(field, size: 8);
        b.Band(ReportBandKind.PageHeader, when: "Sede").Text("Sede {Sede}", size: 8);
        b.Band(ReportBandKind.PageHeader, when: "Telefono").Text("Tel. {Telefono}", size: 8);
        b.Band(ReportBandKind.PageHeader).Separator(1.5);
    }

    /// <summary>Hoja: el crédito del software a la izquierda y la página a la derecha.</summary>
    public static void PageFooter(LayoutBuilder b)
    {
        var w = b.Width;
        b.Band(ReportBandKind.PageFooter).Separator(1)
            .Cells(new Cell(0, w * 0.8, null, "Software", size: 7),
                   new Cell(w * 0.8, w * 0.2, "Página [Pagina] de [Paginas]", size: 7, align: ReportTextAlign.Right));
    }
}
