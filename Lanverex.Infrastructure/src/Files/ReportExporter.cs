/*
 * Builds report files from an ExportRequest grid, either a ClosedXML workbook with one sheet per
 * request or a MigraDocCore PDF. Both paths lay out the same blocks in order: business name,
 * title, filters, a generated-at stamp, the header row, the data rows and an optional totals row.
 * Cells arrive as strings. The Excel path parses numbers and dates invariantly into typed cells.
 * The PDF path turns them into culture-formatted text through Display. The static constructor
 * registers font and image handlers once, before any PDF is rendered, and the two nested resolvers
 * give PdfSharp and PdfSharpCore the same system font files.
 */
using System.Globalization;
using ClosedXML.Excel;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using PdfSharp.Fonts;

namespace Lanverex.Infrastructure.Files;

/// <summary>
/// Excel/PDF rendering of a report grid. Both exports render the same grid the report
/// returned. The PDF layout is a Letter page (landscape for wide reports) with columns sized
/// to their content and the business logo above the title.
/// </summary>
internal sealed class ReportExporter : IReportExporter
{
    /// <summary>
    /// This is a property and not a cached field, so each format call reads CountryFormat.Culture
    /// again.
    /// </summary>
    private static CultureInfo Culture => CountryFormat.Culture; // dates and decimals follow the country
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture; // the grid's numeric strings

    static ReportExporter()
    {
        // ??= keeps any resolver that is already registered. The PdfSharpCore resolver below is
        // overwritten unconditionally.
        GlobalFontSettings.FontResolver ??= new SystemFontResolver();
        // MigraDocCore draws with PdfSharpCore: the same faces, and ImageSharp to read the logo.
        PdfSharpCore.Fonts.GlobalFontSettings.FontResolver = new CoreFontResolver();
        MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource.ImageSourceImpl ??=
            new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
    }

    /// <summary>
    /// A single request becomes a one-sheet book through the same path as multi-sheet books.
    /// </summary>
    public byte[] Excel(ExportRequest r, string businessName, DateTime generatedLocal) =>
        Workbook([r], businessName, generatedLocal);

    /// <summary>
    /// A report book: one worksheet per request, each with its own headers, typed cells,
    /// frozen title block and autofilter.
    /// </summary>
    public byte[] Workbook(IReadOnlyList<ExportRequest> sheets, string businessName, DateTime generatedLocal)
    {
        using var book = new XLWorkbook();
        // Sheets are added in list order, so the workbook's tab order matches the request order.
        foreach (var r in sheets) WriteSheet(book, r, businessName, generatedLocal);
        using var ms = new MemoryStream();
        // The whole workbook is buffered in memory and returned as bytes. Nothing is written to
        // disk.
        book.SaveAs(ms);
        return ms.ToArray();
    }

    private static void WriteSheet(XLWorkbook book, ExportRequest r, string businessName, DateTime generatedLocal)
    {
        var sheet = book.Worksheets.Add(SheetName(r.Title));
        // The column count doubles as the 1-based index of the last column in every range below.
        var last = r.Columns.Count;
        var row = 1;
        sheet.Cell(row, 1).Value = businessName;
        sheet.Cell(row, 1).Style.Font.SetFontColor(XLColor.Gray);
        row++;
        sheet.Cell(row, 1).Value = r.Title;
        sheet.Cell(row, 1).Style.Font.SetBold().Font.SetFontSize(14);
        row++;
        // A null Filters list writes no filter lines. With two filters they take rows 3–4, the
        // stamp row 5, a blank row 6, and the header lands on row 7.
        foreach (var f in r.Filters ?? [])
        {
            sheet.Cell(row, 1).Value = f;
            sheet.Cell(row++, 1).Style.Font.SetFontColor(XLColor.Gray);
        }
        sheet.Cell(row, 1).Value = "Generado el " + generatedLocal.ToString("dd/MM/yyyy h:mm tt", Culture);
        sheet.Cell(row++, 1).Style.Font.SetFontColor(XLColor.Gray);
        row++;
        // Kept for the autofilter start, the width adjustment range and the frozen pane.
        var headerRow = row;
        for (var i = 0; i < last; i++) sheet.Cell(row, i + 1).Value = r.Columns[i].Header;
        sheet.Range(row, 1, row, last).Style
            .Font.SetBold().Font.SetFontColor(XLColor.White)
            .Fill.SetBackgroundColor(XLColor.FromHtml("#2563EB"));
        row++;
        var firstData = row;
        foreach (var cells in r.Rows) WriteRow(sheet, row++, r.Columns, cells);
        // The autofilter spans the header row down to the last data row and is skipped when there
        // are no rows. The totals row is written afterwards, so it stays outside the filtered
        // range.
        if (r.Rows.Count > 0) sheet.Range(firstData - 1, 1, row - 1, last).SetAutoFilter();
        if (r.Totals is { } totalsRow)
        {
            WriteRow(sheet, row, r.Columns, totalsRow);
            sheet.Range(row, 1, row, last).Style.Font.SetBold()
                .Border.SetTopBorder(XLBorderStyleValues.Thin);
        }
        for (var i = 0; i < last; i++)
        {
            var kind = r.Columns[i].Kind;
            var col = sheet.Column(i + 1);
            // Money shows no decimals, with the minus placed before the symbol. It only affects
            // cells WriteRow stored as numbers, because text cells ignore number formats.
            if (kind == ExportColumnKind.Money) col.Style.NumberFormat.Format = "$ #,##0;-$ #,##0";
            // Trailing zeros trimmed — "#,##0.##".
            else if (kind == ExportColumnKind.Number) col.Style.NumberFormat.Format = "#,##0.##";
            else if (kind == ExportColumnKind.Date) col.Style.DateFormat.Format = "dd/mm/yyyy hh:mm";
        }
        // Widths are measured from the header row to the totals row (or the row after the data)
        // and bounded between 10 and 60. The title block above is ignored, so a long title does
        // not widen column A.
        sheet.Columns(1, last).AdjustToContents(headerRow, row, 10, 60);
        // FreezeRows(7) in the example above keeps the title block and header visible while
        // scrolling.
        sheet.SheetView.FreezeRows(headerRow);
    }

    private static void WriteRow(
        IXLWorksheet sheet, int row, IReadOnlyList<ExportColumn> columns, IReadOnlyList<string> values)
    {
        // Bounded by both counts: extra values are dropped, and missing ones leave cells blank.
        for (var i = 0; i < columns.Count && i < values.Count; i++)
        {
            if (string.IsNullOrEmpty(values[i])) continue;
            var cell = sheet.Cell(row, i + 1);
            var kind = columns[i].Kind;
            // Values are parsed with the invariant culture, so "1234.5" becomes 1234.5. A value
            // that fails to parse is written as plain text instead of being dropped.
            if ((kind == ExportColumnKind.Number || kind == ExportColumnKind.Money)
                && decimal.TryParse(values[i], NumberStyles.Number, Inv, out var n))
                cell.Value = n;
            else if (kind == ExportColumnKind.Date && DateTime.TryParse(values[i], Inv, DateTimeStyles.None, out var d))
                cell.Value = d;
            else cell.Value = values[i];
        }
    }

    /// <summary>Sheet names: 31 chars max and none of [ ] : * ? / \ — truncated safely.</summary>
    private static string SheetName(string title)
    {
        // Removes the characters Excel forbids in sheet names before trimming. "Ventas: norte/sur"
        // becomes "Ventas nortesur".
        var clean = new string(title.Where(c => c is not ('[' or ']' or ':' or '*' or '?' or '/' or '\\')).ToArray()).Trim();
        // A title made only of forbidden characters or spaces falls back to "Reporte". Longer
        // names are cut to Excel's 31-character limit.
        return clean.Length == 0 ? "Reporte" : clean[..Math.Min(31, clean.Length)];
    }

    public byte[] Pdf(ExportRequest r, string businessName, DateTime generatedLocal, byte[]? logo = null)
    {
        var doc = new Document();
        doc.Info.Title = r.Title;
        var normal = doc.Styles["Normal"]!;
        normal.Font.Name = "Arial";
        normal.Font.Size = 8.5;
        var section = doc.AddSection();
        // Letter; landscape when the report has more than six columns.
        section.PageSetup.PageFormat = PageFormat.Letter;
        // Seven or more columns switch to landscape.
        section.PageSetup.Orientation = r.Columns.Count > 6 ? Orientation.Landscape : Orientation.Portrait;
        section.PageSetup.RightMargin = section.PageSetup.LeftMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.6);
        // The logo is only used when it is non-empty and LogoImage.Size returns a value.
        if (logo is { Length: > 0 } && LogoImage.Size(logo) is not null)
        {
            // The logo is embedded from memory, with no file on disk.
            var image = section.AddImage(MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource.FromBinary("logo.png", () => logo));
            image.LockAspectRatio = true;
            // The pair returned by Fit is applied as centimetres, with 6 and 1.6 passed as its
            // bounds.
            var (widthCm, heightCm) = LogoImage.Fit(logo, 6, 1.6);
            image.Width = Unit.FromCentimeter(widthCm);
            image.Height = Unit.FromCentimeter(heightCm);
            image.WrapFormat.DistanceBottom = Unit.FromPoint(4);
        }
        section.AddParagraph(businessName).Format.Font.Color = Colors.Gray;
        var heading = section.AddParagraph(r.Title);
        heading.Format.Font.Size = 15;
        heading.Format.Font.Bold = true;
        heading.Format.SpaceAfter = Unit.FromPoint(2);
        foreach (var f in r.Filters ?? [])
            section.AddParagraph(f).Format.Font.Color = Colors.DimGray;
        var stamp = section.AddParagraph("Generado el " + generatedLocal.ToString("dd/MM/yyyy h:mm tt", Culture));
        stamp.Format.Font.Color = Colors.Gray;
        stamp.Format.SpaceAfter = Unit.FromPoint(8);

        // Column widths: fixed by kind for dates and numbers, the remaining columns weighted by
        // content length, all scaled to fill the printable width.
        var pageWidth = section.PageSetup.Orientation == Orientation.Landscape
            ? PageFormatHeight() : PageFormatWidth();
        // Landscape takes the Letter height as the page width. Portrait gives 21.59 − 3 = 18.59
        // cm; landscape gives 27.94 − 3 = 24.94 cm.
        var availableCm = pageWidth - section.PageSetup.LeftMargin.Centimeter
                          - section.PageSetup.RightMargin.Centimeter;
        // For column i, each row's i-th value is fed in, or null when the row is shorter.
        var weights = r.Columns.Select((c, i) =>
                Weight(c, r.Rows.Select(row => i < row.Count ? row[i] : null)))
            .ToList();
        var weightSum = weights.Sum();

        var table = section.AddTable();
        table.Borders.Bottom.Width = 0.25;
        table.Borders.Bottom.Color = Colors.LightGray;
        table.BottomPadding = table.TopPadding = Unit.FromPoint(2.5);
        // Widths are proportional shares of the printable width. With weights 4.2, 2.6 and 7.5
        // (sum 14.3) on portrait, the date column gets 18.59 × 4.2 / 14.3 ≈ 5.46 cm.
        for (var i = 0; i < r.Columns.Count; i++)
            table.AddColumn(Unit.FromCentimeter(availableCm * weights[i] / weightSum))
                .Format.Alignment = IsNumeric(r.Columns[i].Kind) ? ParagraphAlignment.Right : ParagraphAlignment.Left;

        var header = table.AddRow();
        // HeadingFormat makes MigraDoc repeat this row at the top of each page the table spans.
        header.HeadingFormat = true;
        header.Format.Font.Bold = true;
        header.Format.Font.Color = Colors.White;
        header.Shading.Color = new MigraDocCore.DocumentObjectModel.Color(0x25, 0x63, 0xEB);
        for (var i = 0; i < r.Columns.Count; i++)
            header.Cells[i].AddParagraph(r.Columns[i].Header);

        var shaded = false;
        foreach (var values in r.Rows)
        {
            var row = table.AddRow();
            // Striping starts unshaded, so the second, fourth and later body rows get the grey
            // fill.
            if (shaded) row.Shading.Color = new MigraDocCore.DocumentObjectModel.Color(0xF3, 0xF5, 0xF7);
            shaded = !shaded;
            FillRow(row, r.Columns, values);
        }
        if (r.Totals is { } totalsRow)
        {
            // A bold, ruled total row below the body.
            var total = table.AddRow();
            total.Format.Font.Bold = true;
            total.Borders.Top.Width = 0.75;
            FillRow(total, r.Columns, totalsRow);
        }
        // The header row is still drawn, and this note follows the table.
        if (r.Rows.Count == 0)
            section.AddParagraph("Sin datos para los filtros elegidos.").Format.Font.Color = Colors.Gray;

        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Alignment = ParagraphAlignment.Right;
        footer.Format.Font.Color = Colors.Gray;
        footer.Format.Font.Size = 7.5;
        footer.AddText(r.Title + " · Página ");
        // The page and page-count fields are resolved at render time, giving "Página 2 de 5".
        footer.AddPageField();
        footer.AddText(" de ");
        footer.AddNumPagesField();

        var renderer = new PdfDocumentRenderer { Document = doc };
        renderer.RenderDocument();
        using var ms = new MemoryStream();
        // closeStream: false leaves the MemoryStream open so the using declaration disposes it.
        renderer.PdfDocument.Save(ms, closeStream: false);
        return ms.ToArray();
    }

    // Letter page size in centimetres.
    private static double PageFormatWidth() => 21.59;

    /// <summary>
    /// Used as the printable width in landscape.
    /// </summary>
    private static double PageFormatHeight() => 27.94;

    private static bool IsNumeric(ExportColumnKind kind) =>
        kind is ExportColumnKind.Number or ExportColumnKind.Money;

    /// <summary>Column weight from the longest values seen (sampled), data kinds fixed.</summary>
    private static double Weight(ExportColumn column, IEnumerable<string?> values)
    {
        // Dates and numbers get fixed weights whatever their content.
        if (column.Kind == ExportColumnKind.Date) return 4.2;
        if (IsNumeric(column.Kind)) return 2.6;
        // Only the first 300 values; an empty column counts as 0.
        var longest = values.Take(300).Select(v => v?.Length ?? 0).DefaultIfEmpty(0).Max();
        // The header length counts too, and each 4 characters is one weight unit. A 30-character
        // value gives 7.5. A column whose longest text is 3 characters gives 0.75, which is
        // clamped up to 2.2.
        return Math.Clamp(Math.Max(longest, column.Header.Length) / 4.0, 2.2, 9);
    }

    private static void FillRow(Row row, IReadOnlyList<ExportColumn> columns, IReadOnlyList<string> values)
    {
        // Same bounds as WriteRow: a short row leaves trailing cells empty.
        for (var i = 0; i < columns.Count && i < values.Count; i++)
            row.Cells[i].AddParagraph(Display(columns[i].Kind, values[i]));
    }

    private static string Display(ExportColumnKind kind, string value)
    {
        // The grid always sends canonical values; present them in the country's culture.
        if (string.IsNullOrEmpty(value)) return "";
        switch (kind)
        {
            case ExportColumnKind.Money:
                if (decimal.TryParse(value, NumberStyles.Number, Inv, out var m))
                    return (m < 0 ? "-$ " : "$ ") + Math.Abs(m).ToString("N0", Culture);
                break;
            case ExportColumnKind.Number:
                if (decimal.TryParse(value, NumberStyles.Number, Inv, out var n))
                    return n.ToString("#,##0.##", Culture); // trailing zeros trimmed
                break;
            case ExportColumnKind.Date:
                if (DateTime.TryParse(value, Inv, DateTimeStyles.None, out var d))
                    return d.ToString("dd/MM/yyyy h:mm tt", Culture);
                break;
        }
        // An unparsable value, and every other column kind, is shown as received.
        return value;
    }

    /// <summary>
    /// Resolves the standard faces from the platform's own font directories, falling back to
    /// the regular face.
    /// </summary>
    private sealed class SystemFontResolver : IFontResolver
    {
        /// <summary>
        /// An empty special-folder path is skipped in GetFont.
        /// </summary>
        private static readonly string[] Folders =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            "/usr/share/fonts/truetype/dejavu",
            "/usr/share/fonts/TTF",
        ];

        /// <summary>
        /// Files are tried in list order, and every folder is checked before moving to the next
        /// file name, so Arial anywhere wins over Segoe UI.
        /// </summary>
        private static readonly Dictionary<string, string[]> Files = new()
        {
            ["regular"] = ["arial.ttf", "segoeui.ttf", "DejaVuSans.ttf"],
            ["bold"] = ["arialbd.ttf", "segoeuib.ttf", "DejaVuSans-Bold.ttf"],
            ["italic"] = ["ariali.ttf", "segoeuii.ttf", "DejaVuSans-Oblique.ttf"],
            ["bolditalic"] = ["arialbi.ttf", "segoeuiz.ttf", "DejaVuSans-BoldOblique.ttf"],
        };

        /// <summary>
        /// familyName is ignored, so every family resolves to one of these four face keys.
        /// </summary>
        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
            new((bold, italic) switch { (true, true) => "bolditalic", (true, _) => "bold", (_, true) => "italic", _ => "regular" });

        public byte[]? GetFont(string faceName)
        {
            // An unknown face name uses the regular list.
            foreach (var file in Files.GetValueOrDefault(faceName) ?? Files["regular"])
                foreach (var folder in Folders.Where(f => !string.IsNullOrEmpty(f)))
                {
                    var path = Path.Combine(folder, file);
                    if (File.Exists(path)) return File.ReadAllBytes(path);
                }
            // A missing styled face retries as regular. A missing regular face returns null, which
            // ends the recursion.
            return faceName == "regular" ? null : GetFont("regular");
        }
    }

    /// <summary>The same faces for PdfSharpCore, which MigraDocCore renders with.</summary>
    private sealed class CoreFontResolver : PdfSharpCore.Fonts.IFontResolver
    {
        /// <summary>
        /// Delegates to SystemFontResolver, so both PDF libraries load identical font files.
        /// </summary>
        private readonly SystemFontResolver faces = new();

        /// <summary>
        /// Arial matches the Normal style set in Pdf.
        /// </summary>
        public string DefaultFontName => "Arial";

        public PdfSharpCore.Fonts.FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
            new(faces.ResolveTypeface(familyName, isBold, isItalic)!.FaceName);

        public byte[] GetFont(string faceName) => faces.GetFont(faceName)!;
    }
}
