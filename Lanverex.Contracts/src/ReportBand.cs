namespace Lanverex.Contracts;

/// <summary>
/// Franja horizontal de una plantilla: su tipo decide cuándo se imprime (una vez, en cada página,
/// por grupo, por renglón o por renglón de una lista). Los elementos van en milímetros relativos
/// a su esquina superior izquierda.
/// </summary>
public sealed class ReportBand
{
    /// <summary>Identifica la banda dentro del diseño, como el de sus elementos.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public ReportBandKind Kind { get; set; } = ReportBandKind.Detail;

    /// <summary>Alto en milímetros; una banda de alto 0 no se imprime.</summary>
    public double Height { get; set; }

    public List<ReportElement> Elements { get; set; } = new();

    /// <summary>Lista que recorre el detalle (o que encabeza o cierra); null = datos principales.</summary>
    public string? ListKey { get; set; }

    /// <summary>Condición para imprimirla: <c>campo</c>, <c>!campo</c>, <c>campo=valor</c> o <c>campo!=valor</c>.</summary>
    public string? VisibleWhen { get; set; }

    /// <summary>Grupo al que pertenece un encabezado o pie de grupo (índice en <see cref="ReportLayout.Groups"/>).</summary>
    public int GroupIndex { get; set; }

    /// <summary>El encabezado de grupo abre página nueva.</summary>
    public bool NewPageBefore { get; set; }

    /// <summary>Color de fondo de los renglones alternos (#rrggbb); null = sin franjas.</summary>
    public string? AlternateBackground { get; set; }
}

/// <summary>Un grupo de la plantilla: los renglones se ordenan y cortan por este campo.</summary>
public sealed class ReportGroup
{
    public string Field { get; set; } = "";
}

/// <summary>Un elemento dibujado dentro de una banda: texto, campo, total, imagen, línea, caja o código.</summary>
public sealed class ReportElement
{
    /// <summary>Identifica el elemento dentro del diseño (el motor lleva por él lo que creció).</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public ReportElementKind Kind { get; set; } = ReportElementKind.Text;

    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>Texto fijo, con <c>{campo}</c> y <c>[Variable]</c> dentro.</summary>
    public string? Text { get; set; }

    /// <summary>Campo que muestra, totaliza o codifica.</summary>
    public string? Field { get; set; }

    public ReportFormat Format { get; set; } = ReportFormat.Auto;
    public ReportAggregate Aggregate { get; set; } = ReportAggregate.Sum;

    /// <summary>Tamaño de letra en puntos (4 a 72).</summary>
    public double FontSize { get; set; } = 9;

    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public ReportTextAlign Align { get; set; } = ReportTextAlign.Left;

    /// <summary>Parte el texto en renglones que quepan en el ancho.</summary>
    public bool WordWrap { get; set; }

    /// <summary>El elemento (y su banda) crece hacia abajo hasta que quepa el texto.</summary>
    public bool CanGrow { get; set; }

    /// <summary>Condición para imprimirlo, con la misma forma que la de la banda.</summary>
    public string? VisibleWhen { get; set; }

    /// <summary>Color del trazo o del texto (#rrggbb); null = negro.</summary>
    public string? Color { get; set; }

    /// <summary>Color de fondo (#rrggbb); null = sin fondo.</summary>
    public string? Background { get; set; }

    /// <summary>Grueso del borde en puntos; 0 = sin borde.</summary>
    public double BorderWidth { get; set; }

    /// <summary>Imagen fija en base64.</summary>
    public string? ImageData { get; set; }
}
