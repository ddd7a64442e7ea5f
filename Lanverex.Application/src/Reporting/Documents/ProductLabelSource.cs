/*
 * Builds the data and starter layouts for two printable product documents: small labels for a
 * label printer and letter-size sheets of shelf signs. Both document sources share one field
 * schema and one loader. The loader gets products, categories and brands with three set queries,
 * then builds one ProductLabelData per requested item, pricing each one through the catalog and,
 * if asked, reading its photo from disk. A single-document request first checks that the product
 * exists and then goes through the same bulk path with one copy. The factory layouts work out
 * element positions in millimetres from the label or page size.
 */
using Lanverex.Contracts;
using Lanverex.Reporting;
using Lanverex.Application.Retail;
using Lanverex.Domain.Common;
using Lanverex.Domain.Catalog;
using Lanverex.Application.Abstractions;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// The fields a label design may use.
/// </summary>
public static class ProductLabelFields
{
    /// <summary>Whether the design has a photo element, or shows an element depending on the photo.</summary>
    public static bool UsesPhoto(ReportLayout layout) =>
        layout.Bands.SelectMany(b => b.Elements).Any(e =>
            string.Equals(e.Field, "Foto", StringComparison.OrdinalIgnoreCase) ||
            (e.VisibleWhen?.Contains("Foto", StringComparison.OrdinalIgnoreCase) ?? false));

    /// <summary>
    /// Each field name maps to a getter on ProductLabelData, and layouts refer to fields only by
    /// these strings, so renaming one breaks designs that use it: UsesPhoto looks for "Foto", and
    /// the factory layouts below use "Precio", "MostrarPrecio", "CodigoBarras" and
    /// "PrecioPorUnidadTexto". Fecha is the date part of the frame's local print time.
    /// </summary>
    public static DocumentSchema<ProductLabelData> Schema { get; } = new DocumentSchema<ProductLabelData>()
        .Frame(x => x.Frame)
        .Text("Codigo", "Código del producto", x => x.Code)
        .Text("CodigoBarras", "Código de barras (o el código si no tiene)", x => x.Barcode)
        .Text("Nombre", "Nombre del producto", x => x.Name)
        .Money("Precio", "Precio de venta", x => x.Price)
        .Bool("MostrarPrecio", "Imprimir el precio (lo que se eligió al imprimir)", x => x.ShowPrice)
        .Money("PrecioAnterior", "Precio normal, si el que se imprime es más bajo (lista de precios o precio especial)",
            x => x.PreviousPrice)
        .Text("Unidad", "Unidad de medida", x => x.Unit)
        .Money("PrecioPorUnidad", "Precio por unidad de medida (productos por peso o medida)", x => x.UnitPrice)
        .Text("PrecioPorUnidadTexto", "Texto del precio por unidad («por kg»)", x => x.UnitPriceText)
        .Text("Categoria", "Categoría", x => x.Category)
        .Text("Marca", "Marca", x => x.Brand)
        .Text("Variante", "Talla, color u otra variante", x => x.Variant)
        .Text("PLU", "PLU de la balanza", x => x.Plu)
        .Image("Foto", "Foto del producto (PNG o JPG)", x => x.Photo)
        .Number("Copias", "Copias de esta etiqueta", x => x.Copies)
        .Date("Fecha", "Fecha de impresión", x => x.Frame.PrintedLocal.Date);
}

/// <summary>
/// Loads labels in bulk: one round trip to the database for the products, one for
/// their categories and one for their brands — however many labels are printed.
/// </summary>
public sealed class ProductLabelLoader(IDataStore data, CatalogService catalog, DocumentFrameService frames)
{
    /// <summary>
    /// Returns one entry per input item, in input order. A product listed twice therefore gives two
    /// labels, each with its own copy count, while the queries use each id once. The showPrice,
    /// photos and priceListId arguments apply to every label.
    /// </summary>
    public async Task<IReadOnlyList<ProductLabelData>> LoadAsync(
        IReadOnlyList<LabelItemInput> items, Guid? priceListId, bool showPrice, bool photos,
        CancellationToken ct = default)
    {
        // Distinct keeps the Contains list short when many items name the same product, and the
        // dictionary then serves all of them.
        var ids = items.Select(i => i.ProductId).Distinct().ToList();
        var products = (await data.ListAsync(data.Query<Product>().Where(p => ids.Contains(p.Id)), ct))
            .ToDictionary(p => p.Id);
        // Only products that have a category add an id. Products without one get a null Categoria
        // later instead of a lookup.
        var categoryIds = products.Values.Where(p => p.CategoryId.HasValue).Select(p => p.CategoryId!.Value).Distinct().ToList();
        var categories = (await data.ListAsync(data.Query<Category>().Where(c => categoryIds.Contains(c.Id)), ct))
            .ToDictionary(c => c.Id, c => c.Name);
        var brandIds = products.Values.Where(p => p.BrandId.HasValue).Select(p => p.BrandId!.Value).Distinct().ToList();
        var brands = (await data.ListAsync(data.Query<Brand>().Where(b => brandIds.Contains(b.Id)), ct))
            .ToDictionary(b => b.Id, b => b.Name);
        // The frame is built once and shared by every label, so all labels in a batch carry the
        // same print time.
        var frame = await frames.BuildAsync(ct: ct);

        var result = new List<ProductLabelData>(items.Count);
        foreach (var item in items)
        {
            // The whole batch fails on the first item whose product was not returned by the query.
            // No partial list is returned.
            if (!products.TryGetValue(item.ProductId, out var product))
                throw AppException.NotFound("product.not_found", "Producto no encontrado.");
            // Pricing is awaited inside the loop, so there is one catalog call per item, even for
            // repeated products.
            var price = await catalog.PriceForAsync(product, null, priceListId, ct);
            // Blank attribute values are dropped before joining. For example, "Rojo" and a blank
            // value give "Rojo", and two blanks give an empty string, which becomes a null
            // Variante below.
            var variant = string.Join(" / ", new[] { product.Attribute1Value, product.Attribute2Value }
                .Where(v => !string.IsNullOrWhiteSpace(v)));

            // The barcode falls back to the product code when there is no barcode. PrecioAnterior
            // is set only when the computed price is lower. For example, a price of 8.50 against a
            // product price of 10.00 gives 10.00, while an equal or higher price gives null.
            result.Add(new(
                product.Id,
                product.Code,
                product.Barcodes.FirstOrDefault()?.Code ?? product.Code,
                product.Name,
                price,
                price < product.Price ? product.Price : null,
                product.Unit,
                // What goes by each unit only when the product is weighed or measured.
                product.AllowsFraction ? price : null,
                product.AllowsFraction ? $"por {product.Unit.ToLowerInvariant()}" : null,
                product.CategoryId is { } cat ? categories.GetValueOrDefault(cat) : null,
                product.BrandId is { } bra ? brands.GetValueOrDefault(bra) : null,
                variant.Length > 0 ? variant : null,
                product.Plu,
                photos ? await PhotoAsync(product.Id, ct) : null,
                showPrice,
                item.Copies,
                frame));
        }
        return result;
    }

    /// <summary>The photo's bytes, only once they are known to be an image.</summary>
    private async Task<byte[]?> PhotoAsync(Guid productId, CancellationToken ct)
    {
        // A null path means the product has no image. Bytes that LogoImage.Size cannot measure are
        // treated as not an image and give null. File-system and permission errors also give null,
        // so one bad photo does not stop the batch. Any other exception, including cancellation,
        // still propagates.
        var path = await catalog.ImagePathAsync(productId, ct);
        if (path == null) return null;
        try
        {
            var bytes = await File.ReadAllBytesAsync(path, ct);
            return LogoImage.Size(bytes) == null ? null : bytes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The product a number identifies: its code, else one of its barcodes; with no
    /// number, the first one by name.
    /// </summary>
    public async Task<Guid?> FindAsync(string? number, CancellationToken ct)
    {
        // Only products without a DeletedUtc are searched by code or name. A blank number returns
        // the first product by name. Otherwise the trimmed number must equal a product code
        // exactly, and barcodes are searched only when no code matches.
        var products = data.Query<Product>().Where(p => p.DeletedUtc == null);
        if (string.IsNullOrWhiteSpace(number))
            return await data.FirstOrDefaultAsync(products.OrderBy(p => p.Name).Select(p => (Guid?)p.Id), ct);
        var n = number.Trim();
        return await data.FirstOrDefaultAsync(
                   products.Where(p => p.Code == n).Select(p => (Guid?)p.Id), ct)
            ?? await data.FirstOrDefaultAsync(
                   data.Query<ProductBarcode>().Where(b => b.Code == n).Select(b => (Guid?)b.ProductId), ct);
    }

    public async Task<ProductLabelData?> OneAsync(Guid id, bool photos, CancellationToken ct)
    {
        // Checking existence first turns an unknown id into null, where LoadAsync would throw
        // NotFound. The product is then loaded as a single item with one copy, no price list and
        // the price shown.
        if (!await data.AnyAsync(data.Query<Product>().Where(p => p.Id == id), ct)) return null;
        return (await LoadAsync([new(id, 1)], null, true, photos, ct))[0];
    }
}

/// <summary>
/// A product's label: its name, price and code in a small format for the label printer.
/// </summary>
public sealed class ProductLabelSource(ProductLabelLoader loader) : DocumentSource<ProductLabelData>
{
    /// <summary>
    /// Factory designs carry this key, which ties them to this source.
    /// </summary>
    public const string SourceKey = "doc:etiqueta";

    /// <summary>
    /// There are 72 points per inch and 25.4 mm per inch, so 72 / 25.4 points per millimetre.
    /// </summary>
    private const double PointsPerMm = 2.834645669291339;

    protected override string Key => SourceKey;
    protected override string Name => "Etiqueta de producto";
    protected override string Description => "Un producto con su nombre, precio y código de barras, para la impresora de etiquetas.";
    protected override string? Group => "Etiquetas";
    protected override ReportPageSize DefaultPage => ReportPageSize.Custom;

    protected override DocumentSchema<ProductLabelData> Schema => ProductLabelFields.Schema;

    protected override Task<ProductLabelData?> GetAsync(Guid id, DocumentLoadOptions options, CancellationToken ct) =>
        loader.OneAsync(id, true, ct);

    public override Task<Guid?> FindAsync(string? number, CancellationToken ct = default) =>
        loader.FindAsync(number, ct);

    /// <summary>
    /// Common label sizes, in a layout the editor can be started from.
    /// </summary>
    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        // Sizes are width × height in millimetres.
        yield return Classic(50, 25);
        yield return Classic(38, 25);
        yield return Classic(60, 40);
        yield return Classic(100, 50);
    }

    /// <summary>
    /// The design id and title are built from the size. For example, Classic(50, 25) gives the id
    /// "etiqueta-50x25".
    /// </summary>
    private static FactoryDesign Classic(int w, int h) => new(
        $"etiqueta-{w}x{h}", $"Etiqueta {w} × {h} mm",
        $"Nombre, precio y código de barras en una etiqueta de {w} × {h} mm, como la etiqueta de siempre.",
        SourceKey, Label(w, h));

    /// <summary>
    /// Name, price and code, with the text sizes and the barcode height scaled to the label.
    /// </summary>
    internal static ReportLayout Label(double widthMm, double heightMm)
    {
        var b = LayoutBuilder.Label(widthMm, heightMm);
        b.Layout.MarginLeft = b.Layout.MarginRight = 2;
        b.Layout.MarginTop = 1.5;
        b.Layout.MarginBottom = 1.0;

        var innerW = b.Width;
        // For a 50 × 25 label, the content height is 25 − 1.5 − 1.0 = 22.5 mm.
        var contentH = heightMm - b.Layout.MarginTop - b.Layout.MarginBottom;
        // The bigger the label, the bigger the text; the barcode fills what is left.
        var nameSize = Math.Round(Math.Clamp(heightMm * PointsPerMm * 0.12, 5, 11), 1);
        // Worked sizes: at 25 mm high, the name is 25 × 2.8346 × 0.12 ≈ 8.5 pt and the price is ≈
        // 14.2 pt. At 40 mm and 50 mm high, both hit their caps of 11 pt and 22 pt.
        var priceSize = Math.Round(Math.Clamp(heightMm * PointsPerMm * 0.20, 7, 22), 1);
        // The name box holds two wrapped lines, and the price box holds one.
        var nameH = Math.Round(ReportFonts.LineHeightMm(nameSize) * 2 + 0.6, 2);
        var priceH = Math.Round(ReportFonts.LineHeightMm(priceSize) + 0.4, 2);
        // The barcode starts below the name and price, and never above 55% of the content height.
        // At 22.5 mm that floor is 12.375 mm. The barcode then takes the remaining height.
        var codeTop = Math.Round(Math.Max(nameH + priceH + 0.4, contentH * 0.55), 2);

        b.Band(ReportBandKind.Detail)
            .Element(new ReportElement
            {
                Kind = ReportElementKind.Text, Text = "{Nombre}",
                X = 0, Y = 0, Width = innerW, Height = nameH, FontSize = nameSize, WordWrap = true,
            })
            .Element(new ReportElement
            {
                Kind = ReportElementKind.Field, Field = "Precio",
                X = 0, Y = nameH, Width = innerW, Height = priceH, FontSize = priceSize, Bold = true,
                VisibleWhen = "MostrarPrecio",
            })
            .Element(new ReportElement
            {
                Kind = ReportElementKind.Barcode, Field = "CodigoBarras",
                X = 0, Y = codeTop, Width = innerW, Height = Math.Round(contentH - codeTop, 2), FontSize = 7,
            });

        // The detail band is exactly the content height, so each record fills one label.
        b.Current.Height = Math.Round(contentH, 2);
        return b.Build();
    }
}

/// <summary>
/// Shelf pricing ("hablador"): the price in big figures and its barcode, several
/// signs per sheet of paper.
/// </summary>
public sealed class ShelfTagSource(ProductLabelLoader loader) : DocumentSource<ProductLabelData>
{
    public const string SourceKey = "doc:hablador";

    /// <summary>
    /// Converts the point values below to millimetres, since element positions are in mm. For
    /// example, 40 pt ≈ 14.11 mm.
    /// </summary>
    private const double MmPerPoint = 25.4 / 72;

    protected override string Key => SourceKey;
    protected override string Name => "Habladores de precio";
    protected override string Description => "Carteles con el precio grande para la góndola, varios por hoja.";
    protected override string? Group => "Etiquetas";
    protected override ReportPageSize DefaultPage => ReportPageSize.Letter;

    protected override DocumentSchema<ProductLabelData> Schema => ProductLabelFields.Schema;

    protected override Task<ProductLabelData?> GetAsync(Guid id, DocumentLoadOptions options, CancellationToken ct) =>
        loader.OneAsync(id, true, ct);

    public override Task<Guid?> FindAsync(string? number, CancellationToken ct = default) =>
        loader.FindAsync(number, ct);

    /// <summary>
    /// Two columns and three rows per page: each sign gets a frame to cut along and
    /// the price in big figures.
    /// </summary>
    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        yield return new FactoryDesign(
            "hablador-carta-6", "Habladores, 6 por hoja carta",
            "Nombre, precio grande, precio por unidad y código de barras; dos columnas y tres filas con línea para recortar.",
            SourceKey, Sheet());
    }

    internal static ReportLayout Sheet()
    {
        var b = LayoutBuilder.Page(ReportPageSize.Letter);
        var l = b.Layout;
        // There are 10 mm margins on every side and no gap between columns, so neighbouring signs
        // touch and share their cut lines.
        l.MarginLeft = l.MarginRight = l.MarginTop = l.MarginBottom = 10;
        l.Columns = 2;
        l.ColumnGap = 0;

        // This is the width of one of the two columns after margins, used as the sign width.
        var w = Math.Round(l.ColumnWidth, 2);
        // A third of the printable height, rounded down to a tenth of a millimetre so three rows
        // always fit. For example, a 279.4 mm page gives (279.4 − 20) / 3 ≈ 86.47, which becomes
        // 86.4.
        var h = Math.Floor((l.PageMm.Height - l.MarginTop - l.MarginBottom) / 3 * 10) / 10;
        // Leaves 6 mm of padding on each side inside the frame.
        var inner = w - 12;

        // The elements stack from the top: the name sits 6 mm down and is 40 pt tall. The price
        // starts 42 pt below that padding and is 60 pt tall. The unit text starts at 104 pt and
        // shows only for products that allow fractions. The barcode is anchored 6 mm above the
        // bottom, takes 60% of the inner width and is offset by 20% to centre it.
        b.Band(ReportBandKind.Detail)
            .Element(new ReportElement { Kind = ReportElementKind.Box, X = 0, Y = 0, Width = w, Height = h, BorderWidth = 0.5, Color = "#808080" })
            .Element(new ReportElement { Kind = ReportElementKind.Text, Text = "{Nombre}", X = 6, Y = 6, Width = inner, Height = Math.Round(40 * MmPerPoint, 2), FontSize = 15, Bold = true, Align = ReportTextAlign.Center, WordWrap = true })
            .Element(new ReportElement { Kind = ReportElementKind.Field, Field = "Precio", X = 6, Y = Math.Round(6 + 42 * MmPerPoint, 2), Width = inner, Height = Math.Round(60 * MmPerPoint, 2), FontSize = 44, Bold = true, Align = ReportTextAlign.Center })
            .Element(new ReportElement { Kind = ReportElementKind.Field, Field = "PrecioPorUnidadTexto", X = 6, Y = Math.Round(6 + 104 * MmPerPoint, 2), Width = inner, Height = Math.Round(16 * MmPerPoint, 2), FontSize = 12, Align = ReportTextAlign.Center, Color = "#696969", VisibleWhen = "PrecioPorUnidadTexto" })
            .Element(new ReportElement { Kind = ReportElementKind.Barcode, Field = "CodigoBarras", X = Math.Round(6 + inner * 0.2, 2), Y = Math.Round(h - 6 - 42 * MmPerPoint, 2), Width = Math.Round(inner * 0.6, 2), Height = Math.Round(40 * MmPerPoint, 2), FontSize = 8 });
        // The band height equals one cell, so each record fills exactly one framed sign.
        b.Current.Height = h;
        return b.Build();
    }
}
