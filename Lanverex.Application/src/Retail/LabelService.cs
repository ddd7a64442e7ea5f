using System.Globalization;
using System.Text;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Reporting.Documents;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;

namespace Lanverex.Application.Retail;

/// <summary>
/// Etiquetas de producto, habladores y el archivo de PLU para la balanza. Con un diseño fijado
/// la etiqueta sale dibujada (<see cref="LabelDocuments"/>); sin él, con el formato fijo de la
/// impresora: nombre, precio y código de barras en el lenguaje que ella habla.
/// </summary>
public sealed class LabelService(
    IDataStore data, ProductLabelLoader loader, LabelDocuments designed, ILabelPdfWriter pdf, CatalogService catalog)
{
    private static CultureInfo Inv => CultureInfo.InvariantCulture;

    /// <summary>El trabajo de impresión de las etiquetas pedidas, listo para la impresora.</summary>
    public async Task<LabelJobDto> BuildLabelsAsync(Actor actor, LabelRequest r, CancellationToken ct = default)
    {
        actor.Require("labels.print");
        if (await designed.TryImagesAsync(r, ct) is { } images)
        {
            var raw = new MemoryStream();
            foreach (var label in images)
            {
                var image = LabelGraphics.ForDpi(label.Image, r.Dpi);
                raw.Write(r.Language switch
                {
                    LabelLanguage.Tspl => LabelGraphics.Tspl(image, label.Copies, r.Dpi),
                    LabelLanguage.Epl => LabelGraphics.Epl(image, label.Copies),
                    _ => Encoding.ASCII.GetBytes(LabelGraphics.Zpl(image, label.Copies)),
                });
            }
            return new LabelJobDto(r.Language, "", images.Sum(l => l.Copies), raw.ToArray());
        }

        var rows = await loader.LoadAsync(Items(r), r.PriceListId, r.ShowPrice, photos: false, ct);
        var content = new StringBuilder();
        foreach (var row in rows) content.Append(Classic(row, r));
        return new LabelJobDto(r.Language, content.ToString(), rows.Sum(x => x.Copies));
    }

    /// <summary>La vista previa en PDF: el diseño fijado o, sin él, la etiqueta clásica.</summary>
    public async Task<byte[]> PreviewLabelsAsync(Actor actor, LabelRequest r, CancellationToken ct = default)
    {
        actor.Require("labels.print");
        if (await designed.TryPdfAsync(r, ct) is { } drawn) return drawn;
        var rows = await loader.LoadAsync(Items(r), r.PriceListId, r.ShowPrice, photos: false, ct);
        return pdf.Labels(rows.Select(x => new LabelPdfItem(x.Name, x.ShowPrice ? CountryFormat.Money(x.Price) : "",
            x.Barcode ?? "", x.Copies)).ToList(), r.WidthMm, r.HeightMm);
    }

    /// <summary>Los habladores de góndola: uno por producto, con el precio de la lista pedida.</summary>
    public async Task<IReadOnlyList<ShelfTagDto>> GetShelfTagsAsync(
        IReadOnlyList<Guid> productIds, Guid? priceListId, CancellationToken ct = default)
    {
        var rows = await loader.LoadAsync(productIds.Distinct().Select(id => new LabelItemInput(id, 1)).ToList(),
            priceListId, showPrice: true, photos: false, ct);
        return rows.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => new ShelfTagDto(x.ProductId, x.Code ?? "", x.Name, x.Unit ?? "", x.Price, x.Barcode,
                x.UnitPrice, x.UnitPrice is null ? null : x.UnitPriceText))
            .ToList();
    }

    public async Task<byte[]> ShelfTagsPdfAsync(IReadOnlyList<Guid> productIds, Guid? priceListId, CancellationToken ct = default)
        => await designed.TryShelfTagsPdfAsync(productIds, priceListId, ct)
           ?? pdf.ShelfTags(await GetShelfTagsAsync(productIds, priceListId, ct), CountryFormat.Money);

    /// <summary>Los productos con PLU, en un archivo de texto para cargarlos en la balanza.</summary>
    public async Task<ScalePluExportDto> ExportScalePluAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("labels.print");
        var products = await data.ListAsync(data.Query<Product>()
            .Where(p => p.Plu != null && p.IsActive && p.DeletedUtc == null).OrderBy(p => p.Plu), ct);
        var content = new StringBuilder("PLU;Codigo;Nombre;Precio;Unidad\r\n");
        foreach (var p in products)
        {
            var price = await catalog.PriceForAsync(p, null, null, ct);
            content.Append(p.Plu).Append(';').Append(p.Code).Append(';').Append(p.Name.Replace(';', ','))
                .Append(';').Append(price.ToString("0.##", Inv)).Append(';').Append(p.Unit).Append("\r\n");
        }
        return new ScalePluExportDto("plu-balanza.csv", content.ToString(), products.Count);
    }

    private static List<LabelItemInput> Items(LabelRequest r) => r.Items.Where(i => i.Copies > 0).ToList();

    /// <summary>
    /// La etiqueta con las fuentes de la impresora: el nombre arriba, el precio debajo si se pide y el
    /// código de barras (Code 128) al pie, medidos en puntos de la cabeza.
    /// </summary>
    private static string Classic(ProductLabelData row, LabelRequest r)
    {
        var dots = (r.Dpi <= 0 ? 203 : r.Dpi) / 25.4;
        int w = (int)Math.Round(r.WidthMm * dots), h = (int)Math.Round(r.HeightMm * dots);
        int margin = (int)Math.Round(2 * dots), barcodeHeight = Math.Max(20, h / 3);
        int priceY = margin + h / 5, barcodeY = h - margin - barcodeHeight;
        var name = row.Name.Length > 40 ? row.Name[..40] : row.Name;
        var price = row.ShowPrice ? CountryFormat.Money(row.Price) : null;
        var code = row.Barcode ?? row.Code ?? "";
        var copies = Math.Max(1, row.Copies).ToString(Inv);
        string N(int v) => v.ToString(Inv);
        return r.Language switch
        {
            LabelLanguage.Epl =>
                $"\nN\nq{N(w)}\nQ{N(h)},24\nA{N(margin)},{N(margin)},0,3,1,1,N,\"{Quoted(name)}\"\n"
                + (price is null ? "" : $"A{N(margin)},{N(priceY)},0,4,1,1,N,\"{Quoted(price)}\"\n")
                + (code.Length == 0 ? "" : $"B{N(margin)},{N(barcodeY)},0,1,2,4,{N(barcodeHeight)},B,\"{Quoted(code)}\"\n")
                + $"P{copies}\n",
            LabelLanguage.Tspl =>
                $"SIZE {r.WidthMm.ToString(Inv)} mm,{r.HeightMm.ToString(Inv)} mm\r\nGAP 2 mm,0\r\nCLS\r\n"
                + $"TEXT {N(margin)},{N(margin)},\"3\",0,1,1,\"{Quoted(name)}\"\r\n"
                + (price is null ? "" : $"TEXT {N(margin)},{N(priceY)},\"4\",0,1,1,\"{Quoted(price)}\"\r\n")
                + (code.Length == 0 ? "" : $"BARCODE {N(margin)},{N(barcodeY)},\"128\",{N(barcodeHeight)},1,0,2,2,\"{Quoted(code)}\"\r\n")
                + $"PRINT 1,{copies}\r\n",
            _ =>
                $"^XA^CI28^PW{N(w)}^LL{N(h)}^FO{N(margin)},{N(margin)}^A0N,28,28^FB{N(w - 2 * margin)},1,0,L^FD{Field(name)}^FS"
                + (price is null ? "" : $"^FO{N(margin)},{N(priceY)}^A0N,36,36^FD{Field(price)}^FS")
                + (code.Length == 0 ? "" : $"^FO{N(margin)},{N(barcodeY)}^BY2^BCN,{N(barcodeHeight)},Y,N,N^FD{Field(code)}^FS")
                + $"^PQ{copies}^XZ\n",
        };
    }

    /// <summary>EPL y TSPL cierran el texto con comillas dobles: adentro van simples.</summary>
    private static string Quoted(string text) => text.Replace('"', '\'');

    /// <summary>En ZPL ^ y ~ abren comandos: no pueden ir dentro del dato.</summary>
    private static string Field(string text) => text.Replace('^', ' ').Replace('~', ' ');
}
