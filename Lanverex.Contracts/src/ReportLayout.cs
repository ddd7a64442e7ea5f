using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanverex.Contracts;

/// <summary>
/// Plantilla de impresión diseñada por el cliente: una hoja por página,
/// con una tira de elementos dentro de cada banda. Las bandas de grupo
/// repiten su encabezado y pie por cada valor del campo elegido.
/// </summary>
public sealed class ReportLayout
{
    public const int MaxElements = 600;
    public const double RollBuildHeight = 5000;

    public ReportPageSize PageSize { get; set; } = ReportPageSize.Letter;
    public bool Landscape { get; set; }
    public double MarginTop { get; set; } = 12;
    public double MarginBottom { get; set; } = 12;
    public double MarginLeft { get; set; } = 12;
    public double MarginRight { get; set; } = 12;
    public List<ReportGroup> Groups { get; set; } = new();
    public List<ReportBand> Bands { get; set; } = new();

    /// <summary>Ancho de la página personalizada (milímetros).</summary>
    public double CustomWidth { get; set; } = 50;

    /// <summary>Alto de la página personalizada (milímetros).</summary>
    public double CustomHeight { get; set; } = 30;

    /// <summary>Columnas del detalle: varias columnas cortan la página a lo ancho.</summary>
    public int Columns { get; set; } = 1;

    /// <summary>Espacio entre columnas (milímetros).</summary>
    public double ColumnGap { get; set; } = 2;

    /// <summary>Campo por el que se ordenan solos los renglones; vacío = orden natural.</summary>
    public string? SortField { get; set; }

    /// <summary>Orden descendente del campo elegido.</summary>
    public bool SortDescending { get; set; }

    /// <summary>True cuando la hoja es un rollo (ancho fijo, alto flexible).</summary>
    [JsonIgnore]
    public bool IsRoll => PageSize is ReportPageSize.Roll80 or ReportPageSize.Roll58;

    /// <summary>Milímetros imprimibles del rollo (0 si no lo es).</summary>
    [JsonIgnore]
    public int RollPaperMm => PageSize switch
    {
        ReportPageSize.Roll80 => 80,
        ReportPageSize.Roll58 => 58,
        _ => 0
    };

    /// <summary>Ancho y alto de la hoja ya con la orientación aplicada.</summary>
    [JsonIgnore]
    public (double Width, double Height) PageMm
    {
        get
        {
            // Custom sizes are clamped to 10 to 400 mm wide and 5 to 600 mm high, whatever was
            // stored.
            var (w, h) = PageSize switch
            {
                ReportPageSize.Legal => (215.9, 355.6),
                ReportPageSize.A4 => (210, 297),
                ReportPageSize.HalfLetter => (139.7, 215.9),
                // El rollo nunca se voltea: el ancho lo da la impresora y el alto
                // crece según lo que haya que imprimir (ver RollBuildHeight).
                ReportPageSize.Roll80 => (72, RollBuildHeight),
                ReportPageSize.Roll58 => (48, RollBuildHeight),
                ReportPageSize.Custom => (Math.Clamp(CustomWidth, 10, 400), Math.Clamp(CustomHeight, 5, 600)),
                _ => (215.9, 279.4)
            };
            // Landscape swaps width and height, except on rolls.
            return Landscape && !IsRoll ? (h, w) : (w, h);
        }
    }

    /// <summary>Ancho disponible para el contenido.</summary>
    [JsonIgnore]
    public double ContentWidth => PageMm.Width - MarginLeft - MarginRight;

    /// <summary>Ancho de cada columna del detalle.</summary>
    [JsonIgnore]
    public double ColumnWidth
        => Columns > 1 ? (ContentWidth - ColumnGap * (Columns - 1)) / Columns : ContentWidth;

    /// <summary>
    /// Listas usadas por la plantilla (en orden de aparición): cada renglón
    /// de una lista toma su propia tira de campos en el detalle.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> ListKeys
        => Bands.Where(b => !string.IsNullOrWhiteSpace(b.ListKey))
            .Select(b => b.ListKey!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// This is a deep copy through JSON. Only serialized properties travel, and JsonIgnore members
    /// are recomputed.
    /// </summary>
    public ReportLayout Clone() => FromJson(ToJson());

    public string ToJson() => JsonSerializer.Serialize(this, ReportJson.Options);

    /// <summary>
    /// A JSON null yields a default layout instead of null.
    /// </summary>
    public static ReportLayout FromJson(string json)
        => JsonSerializer.Deserialize<ReportLayout>(json, ReportJson.Options) ?? new ReportLayout();

    /// <summary>
    /// Acomoda las bandas en el orden físico de impresión, garantiza que
    /// existan el encabezado y el pie de página y el detalle (sin lista: el detalle plano).
    /// No borra bandas de listas aún no configuradas: allí vive el trabajo
    /// del cliente en el editor visual.
    /// </summary>
    public void Normalize()
    {
        // Group bands pointing at a missing group are dropped, because their index feeds the sort
        // keys below.
        Bands.RemoveAll(b =>
            (b.Kind is ReportBandKind.GroupHeader or ReportBandKind.GroupFooter) &&
            (b.GroupIndex < 0 || b.GroupIndex >= Groups.Count));

        foreach (var band in Bands)
        {
            var listScoped = band.Kind is ReportBandKind.Detail or ReportBandKind.ListHeader or ReportBandKind.ListFooter;
            // Only detail and list bands keep a list key, trimmed. This must run before list bands
            // without a key are removed.
            band.ListKey = listScoped && !string.IsNullOrWhiteSpace(band.ListKey)
                ? band.ListKey.Trim()
                : null;
            if (string.IsNullOrWhiteSpace(band.VisibleWhen)) band.VisibleWhen = null;
        }

        // Una banda de lista solo vive dentro de su lista.
        Bands.RemoveAll(b => b.Kind is ReportBandKind.ListHeader or ReportBandKind.ListFooter && b.ListKey == null);

        foreach (var kind in new[] { ReportBandKind.PageHeader, ReportBandKind.PageFooter })
        {
            if (!Bands.Any(b => b.Kind == kind))
                Bands.Add(new ReportBand { Kind = kind, Height = 12 });
        }

        // When lists exist, the added plain detail gets height 0 so it takes no space.
        if (!Bands.Any(b => b.Kind == ReportBandKind.Detail && b.ListKey == null))
            Bands.Add(new ReportBand { Kind = ReportBandKind.Detail, Height = ListKeys.Count > 0 ? 0 : 7 });

        // With Letter, 12 mm margins, 3 columns and gap 2, ColumnWidth is (191.9 - 4) / 3, about
        // 62.6 mm.
        Columns = Math.Clamp(Columns, 1, 12);

        var lists = ListKeys;
        // Sort keys: report header 0, page header 1, group headers 10+index, plain detail 100,
        // group footers 200-index so inner groups close first (two groups: headers 10, 11; footers
        // 199, 200), report footer 5000, page footer 6000. List i takes 1000+3i, +1 and +2 for
        // header, detail and footer, so list 1 holds 1003 to 1005. OrderBy is stable, so equal
        // keys keep their order.
        Bands = Bands.OrderBy(b => b.Kind switch
        {
            ReportBandKind.ReportHeader => 0,
            ReportBandKind.PageHeader => 1,
            ReportBandKind.GroupHeader => 10 + b.GroupIndex,
            ReportBandKind.Detail => b.ListKey == null ? 100 : 1000 + IndexOf(lists, b.ListKey) * 3 + 1,
            ReportBandKind.ListHeader => 1000 + IndexOf(lists, b.ListKey) * 3,
            ReportBandKind.ListFooter => 1000 + IndexOf(lists, b.ListKey) * 3 + 2,
            ReportBandKind.GroupFooter => 200 - b.GroupIndex,
            ReportBandKind.ReportFooter => 5000,
            _ => 6000
        }).ToList();
    }

    private static int IndexOf(IReadOnlyList<string> lists, string? key)
    {
        for (var i = 0; i < lists.Count; i++)
        {
            if (string.Equals(lists[i], key, StringComparison.OrdinalIgnoreCase)) return i;
        }
        // An unknown key sorts after every known list.
        return lists.Count;
    }
}

public static class ReportJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Enums travel as names, and
    /// null members are omitted.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
