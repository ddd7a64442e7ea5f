namespace Lanverex.Contracts;

/// <summary>Peticion de impresion de etiquetas para productos de un catalogo.</summary>
public sealed record LabelRequest(
    IReadOnlyList<LabelItemInput> Items, LabelLanguage Language,
    int WidthMm = 50, int HeightMm = 25, int Dpi = 203,
    bool ShowPrice = true, Guid? PriceListId = null);

/// <summary>Trabajo de impresion listo para enviar a la impresora.</summary>
public sealed record LabelJobDto(LabelLanguage Language, string Content, int Labels, byte[]? Data = null)
{
    /// <summary>
    /// Raw Data takes precedence and Content is then ignored; otherwise Content is sent as UTF-8
    /// bytes.
    /// </summary>
    public byte[] Bytes() => Data ?? System.Text.Encoding.UTF8.GetBytes(Content);
}
