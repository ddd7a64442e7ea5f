namespace Lanverex.Contracts;

/// <summary>
/// Una banda de la plantilla: su clase, su alto en milímetros y la tira de elementos que dibuja.
/// Las bandas de lista llevan la llave de su lista; las de grupo, el índice del grupo.
/// </summary>
public sealed class ReportBand
{
    public ReportBandKind Kind { get; set; } = ReportBandKind.Detail;
    public double Height { get; set; }
    public string? ListKey { get; set; }
    public int GroupIndex { get; set; }
    /// <summary>Condición de visibilidad de la banda (ver los elementos).</summary>
    public string? VisibleWhen { get; set; }
    /// <summary>Fondo de los renglones alternos del detalle; vacío = sin franjas.</summary>
    public string? AlternateBackground { get; set; }
    public List<ReportElement> Elements { get; set; } = new();
}

/// <summary>Un nivel de agrupado: el campo por cuyo valor se repiten encabezado y pie del grupo.</summary>
public sealed class ReportGroup
{
    public string Field { get; set; } = "";
}

/// <summary>
/// Un elemento dentro de una banda; posición y tamaño en milímetros desde la esquina de la banda.
/// </summary>
public sealed class ReportElement
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ReportElementKind Kind { get; set; } = ReportElementKind.Text;
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>Texto fijo; admite campos entre llaves.</summary>
    public string? Text { get; set; }
    public string? Field { get; set; }
    public ReportFormat Format { get; set; }
    public ReportAggregate Aggregate { get; set; } = ReportAggregate.Sum;
    public double FontSize { get; set; } = 9;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public ReportTextAlign Align { get; set; } = ReportTextAlign.Left;
    public string? Color { get; set; }
    public string? Background { get; set; }
    public double BorderWidth { get; set; }
    public bool CanGrow { get; set; }
    public bool WordWrap { get; set; }
    /// <summary>Imagen fija en base64.</summary>
    public string? ImageData { get; set; }
    public string? VisibleWhen { get; set; }
}
