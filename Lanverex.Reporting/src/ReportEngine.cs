/*
 * Lays a report layout out over pages in a first pass, then turns each page into draw items in a
 * second pass. Build sorts the rows and walks the groups recursively. Group, detail, child-list
 * and report bands go through EmitBand, which keeps a shared vertical cursor and column, opens
 * pages with NewPage, and records on each PageBuild the placed bands and main detail rows. The
 * second pass redraws every placed band with page numbers known, binding page headers and footers
 * to the page's first and last rows. Visibility, text expansion, totals and formatting all read
 * values through a Context that points at a row of the main set or of a child list.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Lanverex.Contracts;

namespace Lanverex.Reporting;

/// <summary>Motor de reportes en dos pasadas: la primera reparte las bandas en páginas y la segunda dibuja cada página.</summary>
public static partial class ReportEngine
{
    /// <param name="PreferMain">Si un campo está en ambos sets, pesa el del maestro.</param>
    private sealed record Context(ReportDataSet Set, IReadOnlyList<object[]> Rows, int Row, ReportDataSet Main, object[]? MainRow, bool PreferMain = false)
    {
        /// <summary>
        /// Returns null when Row is out of range, such as -1 or any row of an empty set, so lookups
        /// in that set then yield null.
        /// </summary>
        public object[]? Current => Row >= 0 && Row < Rows.Count ? Rows[Row] : null;
    }

    /// <summary>
    /// Holds what the first pass decided for one band: its position, its measured height, the
    /// context and row scope used for totals, whether the alternate background applies, and the
    /// per-element growth from Measure, so the second pass draws without measuring again.
    /// </summary>
    private sealed record Placed(ReportBand Band, double X, double Y, double Height, Context Ctx, IReadOnlyList<int>? Scope, bool Alternate, IReadOnlyDictionary<string, double>? Grown);

    /// <summary>
    /// HasBody is set only by EmitBand; page-header bands added by NewPage leave it false, and page
    /// breaks wait until it is true, so an oversized band still lands on a fresh page. Rows lists
    /// the main detail row indices placed on the page, each added once per row.
    /// </summary>
    private sealed class PageBuild
    {
        public bool HasBody { get; set; }
        public List<Placed> Bands { get; } = new();
        public List<int> Rows { get; } = new();
    }

    /// <summary>
    /// Page is 1-based; Pages is the final count, known only after the first pass.
    /// </summary>
    private sealed record PageVars(int Page, int Pages, ReportRunInfo Info);

    private static CultureInfo Culture => CountryFormat.Culture;
    /// <summary>
    /// Case-insensitive ordinal comparison, used to match bands to child-list keys.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------------ punto de entrada
    public static ReportDocument Build(ReportLayout source, ReportDataSet data, ReportRunInfo info)
    {
        // Normalize and PlaceLogo below change the object returned by Clone, not source.
        var layout = source.Clone();
        layout.Normalize();
        // El logo va junto al texto [Negocio] del encabezado, con un tercio de su ancho como máximo.
        PlaceLogo(layout, info.Logo);

        // Rows come back ordered by group fields, so Emit can find each group as one run of
        // adjacent rows.
        var rows = Sort(layout, data);
        var n = rows.Count;
        var (w, h) = layout.PageMm;
        var roll = layout.IsRoll;
        var footers = layout.Bands.Where(b => b.Kind == ReportBandKind.PageFooter).ToList();

        var pages = new List<PageBuild>();
        PageBuild page = null!;
        var y = 0.0;

        // En etiquetas con una sola columna va una fila por página.
        var columns = layout.Columns;
        var column = 0;
        var columnTop = 0.0;
        var columnRowHeight = 0.0;
        // Custom page size with at most one column means labels, which get one row per page in
        // Emit.
        var oneRowPerPage = layout.PageSize == ReportPageSize.Custom && columns <= 1;
        // Lowest y a band may reach before a break: page height less the bottom margin and the
        // visible page footers judged on row 0. For example, h 279, MarginBottom 10 and footers 15
        // give 254.
        var bottom = h - layout.MarginBottom - Footers(Ctx(0));
        // Toggles per detail row for the alternate background and restarts as false at each group.
        var alt = false;

        // MainRow falls back to the first row when row is out of range, and is null only when
        // there are no rows.
        Context Ctx(int row) => new(data, rows, row, data, row >= 0 && row < n ? rows[row] : n > 0 ? rows[0] : null);

        // Sums the heights of visible page footers, counting negative heights as 0.
        double Footers(Context ctx) => footers.Where(f => Visible(f.VisibleWhen, ctx)).Sum(f => Math.Max(0, f.Height));

        // Group bands must also match the group level; detail bands with a ListKey are left out
        // because they belong to child lists.
        IEnumerable<ReportBand> Bands(ReportBandKind kind, int group = 0) =>
            layout.Bands.Where(b => b.Kind == kind
                && (kind is not (ReportBandKind.GroupHeader or ReportBandKind.GroupFooter) || b.GroupIndex == group)
                && (kind != ReportBandKind.Detail || b.ListKey is null));

        // Puts the cursor back at the top margin and column 0. The report header goes only on the
        // first page, with allowBreak false so it stays there whatever its height.
        void NewPage()
        {
            page = new PageBuild();
            pages.Add(page);
            y = layout.MarginTop;
            column = 0;
            columnRowHeight = 0;
            if (pages.Count == 1)
                foreach (var b in Bands(ReportBandKind.ReportHeader))
                    EmitBand(b, Ctx(0), Range(0, n), false, allowBreak: false);
            // El encabezado de página va en cada página, después del encabezado del reporte.
            foreach (var b in Bands(ReportBandKind.PageHeader))
            {
                // page.Rows is still empty on a page just opened, so this resolves to row 0, or -1
                // when there are no rows; the second pass then draws page headers with the page's
                // first row instead.
                var c = Ctx(Math.Min(n - 1, Math.Max(0, page.Rows.Count > 0 ? page.Rows[0] : pages.Count == 1 ? 0 : -1)));
                if (b.Height <= 0 || !Visible(b.VisibleWhen, c)) continue;
                page.Bands.Add(new(b, layout.MarginLeft, y, b.Height, c, null, false, null));
                y += b.Height;
            }
        }

        // Skips bands with no height or a false condition. In multi-column layouts each detail
        // band takes the next column at the same row top, and the row grows to its tallest band.
        // For example, MarginLeft 10, ColumnWidth 60 and ColumnGap 5 put column 2 at x 140.
        void EmitBand(ReportBand band, Context ctx, IReadOnlyList<int> scope, bool alternate, bool allowBreak = true)
        {
            if (band.Height <= 0 || !Visible(band.VisibleWhen, ctx)) return;
            var (height, grown) = Measure(band, ctx, scope, layout);
            var detail = band.Kind == ReportBandKind.Detail && band.ListKey is null;
            if (detail && columns > 1)
            {
                if (column == 0)
                {
                    // Breaks are checked only when a new column row starts. They happen only off
                    // roll paper, on overflow past bottom beyond a 0.001 mm tolerance, and once
                    // the page already has body.
                    if (allowBreak && !roll && y + height > bottom + 1e-3 && page.HasBody) NewPage();
                    columnTop = y; columnRowHeight = 0;
                }
                var cx = layout.MarginLeft + column * (layout.ColumnWidth + layout.ColumnGap);
                page.Bands.Add(new(band, cx, columnTop, height, ctx, scope, alternate, grown));
                page.HasBody = true;
                // A row with several detail bands is recorded once.
                if (page.Rows.Count == 0 || page.Rows[^1] != ctx.Row) page.Rows.Add(ctx.Row);
                columnRowHeight = Math.Max(columnRowHeight, height);
                y = columnTop + columnRowHeight;
                column = (column + 1) % columns;
                return;
            }
            // Any other band ends the current column row; y already stands below the tallest band
            // of that row.
            column = 0;
            if (allowBreak && !roll && y + height > bottom + 1e-3 && page.HasBody) NewPage();
            page.Bands.Add(new(band, layout.MarginLeft, y, height, ctx, scope, alternate, grown));
            page.HasBody = true;
            // Only main-set detail rows enter page.Rows, so page headers and footers scope totals
            // to those rows and not to list rows.
            if (detail && (page.Rows.Count == 0 || page.Rows[^1] != ctx.Row)) page.Rows.Add(ctx.Row);
            y += height;
        }

        // Below the last group level, emits every detail band for each row. Above it, splits
        // [start, end) into runs of equal group key, for example keys A, A, B giving [0,2) and
        // [2,3), and wraps each run in that level's header and footer.
        void Emit(int level, int start, int end)
        {
            if (level >= layout.Groups.Count)
            {
                var detail = Bands(ReportBandKind.Detail).ToList();
                for (var r = start; r < end; r++)
                {
                    // With one row per page, every row after the first on a page opens a new one.
                    if (oneRowPerPage && page.Rows.Count > 0) NewPage();
                    foreach (var b in detail) EmitBand(b, Ctx(r), Range(start, end), alt);
                    alt = !alt;
                }
                return;
            }
            // When the group field is missing, idx is -1, Key returns null for every row, and the
            // whole range forms one run.
            var idx = data.IndexOf(layout.Groups[level].Field);
            for (var s = start; s < end;)
            {
                var e = s + 1;
                while (e < end && Equals(Key(rows[e], idx), Key(rows[s], idx))) e++;
                var gHead = Bands(ReportBandKind.GroupHeader, level).ToList();
                // NewPageBefore is honored only when the current page already holds detail rows,
                // so the first group does not leave a blank page.
                if (gHead.Any(x => x.NewPageBefore) && page.HasBody && page.Rows.Count > 0 && !roll) NewPage();
                foreach (var b in gHead) EmitBand(b, Ctx(s), Range(s, e), false);
                alt = false;
                Emit(level + 1, s, e);
                // The footer is bound to the run's last row and totals the whole run.
                foreach (var b in Bands(ReportBandKind.GroupFooter, level)) EmitBand(b, Ctx(e - 1), Range(s, e), false);
                s = e;
            }
        }

        // ------------------------------------------------ listas hijas
        void EmitLists()
        {
            // Child lists see the first main row as their main row.
            var mainRow = n > 0 ? rows[0] : null;
            foreach (var key in layout.ListKeys)
            {
                // An absent key becomes an empty set, which the count check below then skips.
                var list = data.Lists.TryGetValue(key, out var found) ? found : new ReportDataSet(Array.Empty<ReportFieldDto>(), Array.Empty<object[]>());
                var listRows = list.Rows;
                var scope = Range(0, listRows.Count);
                if (listRows.Count == 0) continue;

                // Header and footer contexts pass true for PreferMain, so a field found in both
                // sets takes the main row's value; detail rows read the list row first.
                Context ListCtx(int row, bool section = false) => new(list, listRows, row, data, mainRow, section);

                foreach (var b in layout.Bands.Where(b => b.Kind == ReportBandKind.ListHeader && Same(b.ListKey, key)))
                    EmitBand(b, ListCtx(0, true), scope, false);
                var detail = layout.Bands.Where(b => b.Kind == ReportBandKind.Detail && Same(b.ListKey, key)).ToList();
                var alternate = false;
                for (var r = 0; r < listRows.Count; r++)
                {
                    foreach (var b in detail) EmitBand(b, ListCtx(r), scope, alternate);
                    alternate = !alternate;
                }
                foreach (var b in layout.Bands.Where(b => b.Kind == ReportBandKind.ListFooter && Same(b.ListKey, key)))
                    EmitBand(b, ListCtx(listRows.Count - 1, true), scope, false);
            }
        }

        // 1ª PASADA: reparte las bandas en páginas.
        NewPage();
        // Order of the body: groups and detail, then child lists, then the report footer.
        Emit(0, 0, n);
        EmitLists();
        foreach (var no in Bands(ReportBandKind.ReportFooter))
        {
            // Bound to the last row; with no rows, Ctx(-1) has a null current and main row.
            EmitBand(no, Ctx(n - 1), Range(0, n), false);
        }
        // En rollo el papel termina donde termina el contenido, con el pie justo debajo.
        if (roll)
        {
            // The footers sit right below the content, and the page height becomes content plus
            // footers plus margin. For example, y 180, footers 20 and MarginBottom 5 give h 205.
            bottom = y;
            h = y + Footers(Ctx(n - 1)) + layout.MarginBottom;
        }

        // 2ª PASADA: dibuja cada página con su numeración.
        var pagesOut = new List<ReportPageOut>(pages.Count);
        for (var idx = 0; idx < pages.Count; idx++)
        {
            var built = pages[idx];
            var scope = built.Rows;
            // A page without main detail rows uses the first and last rows of the whole set, or -1
            // when there is no data.
            var first = scope.Count > 0 ? scope[0] : n > 0 ? 0 : -1;
            var last = scope.Count > 0 ? scope[^1] : n > 0 ? n - 1 : -1;
            var pageVars = new PageVars(idx + 1, pages.Count, info);
            var items = new List<ReportDrawItem>();
            foreach (var p in built.Bands)
            {
                // El encabezado de página toma la primera fila y las filas de SU página.
                var pageHeader = p.Band.Kind == ReportBandKind.PageHeader;
                // Page headers use the page's first row, and their totals cover only that page's
                // rows.
                var bandCtx = pageHeader ? Ctx(first) : p.Ctx;
                IReadOnlyList<int> bandScope = pageHeader ? scope : p.Scope ?? Array.Empty<int>();
                Draw(items, p.Band, p.X, p.Y, layout, p.Height, bandCtx, bandScope, p.Alternate, pageVars, p.Grown);
            }
            // Visible footers stack downward from bottom, each one evaluated on the page's last
            // row.
            var footerY = bottom;
            foreach (var f in footers)
            {
                // El pie de página toma la última fila de la página.
                var footerCtx = Ctx(last);
                if (f.Height <= 0 || !Visible(f.VisibleWhen, footerCtx)) continue;
                Draw(items, f, layout.MarginLeft, footerY, layout, f.Height, footerCtx, scope, false, pageVars, null);
                footerY += f.Height;
            }
            pagesOut.Add(new ReportPageOut(items));
        }

        return new ReportDocument(w, h, pagesOut, layout.RollPaperMm);
    }

    /// <summary>
    /// Skips roll and custom sizes and logos that LogoImage.Size cannot read. In each report or
    /// page header without an image, fits the logo into a third of the first [Negocio] text's width
    /// and its height, centers it vertically at the text's X, and moves the text right. For
    /// example, an anchor 90 wide and 12 high with a fitted logo of 24 by 12 moves 25.5 mm and
    /// narrows to 64.5.
    /// </summary>
    private static void PlaceLogo(ReportLayout layout, byte[]? logo)
    {
        if (layout.IsRoll || layout.PageSize == ReportPageSize.Custom) return;
        if (logo is not { Length: > 0 } || !LogoImage.Size(logo).HasValue) return;
        var base64 = Convert.ToBase64String(logo);
        foreach (var band in layout.Bands.Where(b => b.Kind is ReportBandKind.ReportHeader or ReportBandKind.PageHeader))
        {
            if (band.Elements.Any(e => e.Kind == ReportElementKind.Image)) continue;
            var anchor = band.Elements.FirstOrDefault(e => e.Kind == ReportElementKind.Text && e.Height > 0
                && (e.Text?.Contains("[Negocio]", StringComparison.OrdinalIgnoreCase) ?? false));
            if (anchor is null) continue;
            var (lw, lh) = LogoImage.Fit(logo, Math.Max(1, anchor.Width / 3), anchor.Height);
            band.Elements.Add(new ReportElement
            {
                Kind = ReportElementKind.Image, X = anchor.X, Y = anchor.Y + (anchor.Height - lh) / 2,
                Width = lw, Height = lh, ImageData = base64,
            });
            anchor.X += lw + 1.5;
            anchor.Width = Math.Max(0, anchor.Width - lw - 1.5);
        }
    }

    /// <summary>
    /// Range(2, 5) gives 2, 3 and 4; a negative start or an end not past start gives an empty list.
    /// </summary>
    private static IReadOnlyList<int> Range(int start, int end) =>
        start >= 0 && end > start ? Enumerable.Range(start, end - start).ToList() : new List<int>();

    /// <summary>
    /// Wraps the text of each visible growable Text or Field element. The needed height is lines
    /// times line height plus 0.6 mm, and any excess beyond 0.01 is stored by Id. The band grows by
    /// the furthest grown bottom past its height. For example, band 10 with an element at Y 4, H 5
    /// growing 3 becomes 12. Text is expanded without page data, so page variables measure as
    /// placeholders.
    /// </summary>
    private static (double Height, IReadOnlyDictionary<string, double>? Grown) Measure(ReportBand band, Context ctx, IReadOnlyList<int> scope, ReportLayout layout)
    {
        Dictionary<string, double>? grown = null;
        foreach (var e in band.Elements)
        {
            if (!e.CanGrow || e.Kind is not (ReportElementKind.Text or ReportElementKind.Field) || !Visible(e.VisibleWhen, ctx)) continue;
            var text = e.Kind == ReportElementKind.Text ? Expand(e.Text, ctx, null) : FieldText(ctx, e.Field, e.Format);
            var needed = ReportFonts.Wrap(text, e, InnerWidth(e)).Count * ReportFonts.LineHeightMm(e.FontSize) + 0.6;
            if (needed > e.Height + 0.01)
            {
                grown ??= new Dictionary<string, double>();
                grown[e.Id] = needed - e.Height;
            }
        }
        if (grown is null) return (band.Height, null);
        var extra = 0.0;
        foreach (var el in band.Elements)
            extra = Math.Max(extra, Shift(band, el, grown) + (grown.TryGetValue(el.Id, out var g) ? g : 0) + el.Y + el.Height - band.Height);
        return (band.Height + Math.Max(0, extra), grown);
    }

    /// <summary>Lo que baja un elemento porque crecieron los que están encima.</summary>
    private static double Shift(ReportBand band, ReportElement el, IReadOnlyDictionary<string, double>? grown)
    {
        // The shift is the largest growth among elements whose bottom is at or above this
        // element's top; growths are not added along a chain.
        if (grown is null) return 0;
        var shift = 0.0;
        foreach (var other in band.Elements)
            if (!ReferenceEquals(other, el) && grown.TryGetValue(other.Id, out var g) && el.Y >= other.Y + other.Height - 0.01)
                shift = Math.Max(shift, g);
        return shift;
    }

    /// <summary>
    /// Width less 0.6 mm of padding, never below 1 mm.
    /// </summary>
    internal static double InnerWidth(ReportElement el) => Math.Max(1, el.Width - 0.6);

    private static void Draw(List<ReportDrawItem> items, ReportBand band, double left, double top, ReportLayout layout, double height, Context ctx, IReadOnlyList<int> scope, bool alternate, PageVars vars, IReadOnlyDictionary<string, double>? grown)
    {
        // The alternate background spans one column for multi-column detail bands, and the full
        // content width otherwise.
        var width = band.Kind == ReportBandKind.Detail && band.ListKey is null && layout.Columns > 1 ? layout.ColumnWidth : layout.ContentWidth;
        if (alternate && !string.IsNullOrWhiteSpace(band.AlternateBackground))
            items.Add(new(new ReportElement { Kind = ReportElementKind.Box, Width = width, Height = height, Background = band.AlternateBackground }, left, top, null, null));
        foreach (var e in band.Elements)
        {
            if (!Visible(e.VisibleWhen, ctx)) continue;
            // Barcodes and QR codes read the field as plain text when one is set, or else the
            // expanded text; images read the field as base64 or a string; other kinds draw with no
            // text.
            string? text = e.Kind switch
            {
                ReportElementKind.Text => Expand(e.Text, ctx, vars),
                ReportElementKind.Field => FieldText(ctx, e.Field, e.Format),
                ReportElementKind.Total => TotalText(e, scope, ctx),
                ReportElementKind.Barcode or ReportElementKind.QrCode => string.IsNullOrWhiteSpace(e.Field) ? Expand(e.Text, ctx, vars) : FieldText(ctx, e.Field, ReportFormat.Text),
                ReportElementKind.Image when !string.IsNullOrWhiteSpace(e.Field) => ImageValue(ctx, e.Field),
                _ => null,
            };
            // Only elements that Measure grew get a new height; others pass null.
            double? grownHeight = grown is not null && grown.TryGetValue(e.Id, out var g) ? e.Height + g : null;
            // Wrapping repeats Measure's call, so the drawn lines match the measured height.
            if (text is not null && (e.CanGrow || e.WordWrap) && (e.Kind is ReportElementKind.Text or ReportElementKind.Field or ReportElementKind.Total))
                text = string.Join('\n', ReportFonts.Wrap(text, e, InnerWidth(e)));
            items.Add(new(e, left + e.X, top + e.Y + Shift(band, e, grown), text, grownHeight));
        }
    }

    /// <summary>Condición de visibilidad: <c>campo</c>, <c>!campo</c>, <c>campo=valor</c> o <c>campo!=valor</c>.</summary>
    private static bool Visible(string? condition, Context ctx)
    {
        if (string.IsNullOrWhiteSpace(condition)) return true;
        var c = condition.Trim();
        // "!=" is looked for first so "a!=b" is not read as "a!" equal to "b"; either operator
        // must come after at least one character.
        var ne = c.IndexOf("!=", StringComparison.Ordinal);
        var eq = c.IndexOf('=');
        if (ne > 0 || eq > 0)
        {
            var at = ne > 0 ? ne : eq;
            var field = c[..at].Trim();
            var expected = c[(at + (ne > 0 ? 2 : 1))..].Trim().Trim('"', '\'');
            if (expected.Contains('{')) expected = Expand(expected, ctx, null);
            var value = Lookup(ctx, field, out var type);
            // A missing field and a null value both format as "", so a condition such as "campo="
            // holds for either.
            var actual = value is not null || type.HasValue ? FormatValue(value, ReportFormat.Auto, type ?? ReportFieldType.Text) : "";
            bool match;
            // Both sides are folded, so "Estado=activo" matches "Activo " as ACTIVO; booleans also
            // match SI, TRUE or 1 and NO, FALSE or 0.
            if (Fold(actual) == Fold(expected)) match = true;
            else if (value is bool b)
            {
                var folded = Fold(expected);
                match = b ? folded is "SI" or "TRUE" or "1" : folded is "NO" or "FALSE" or "0";
            }
            else match = false;
            return ne > 0 ? !match : match;
        }
        var negate = c.StartsWith('!');
        var name = negate ? c[1..].Trim() : c;
        var truthy = Truthy(Lookup(ctx, name, out _));
        return negate ? !truthy : truthy;
    }

    /// <summary>
    /// Non-numeric values other than those listed, such as dates, count as true.
    /// </summary>
    private static bool Truthy(object? v) => v switch
    {
        null => false,
        bool b => b,
        string s => !string.IsNullOrWhiteSpace(s),
        byte[] bytes => bytes.Length != 0,
        _ => ToDecimal(v) is not { } d || d != 0,
    };

    /// <summary>
    /// Searches the main row first when PreferMain is set, then the current set's row, then the
    /// main row. type keeps the declared type even when the value is null, and stays null when the
    /// field is not found.
    /// </summary>
    private static object? Lookup(Context ctx, string? field, out ReportFieldType? type)
    {
        type = null;
        if (string.IsNullOrWhiteSpace(field)) return null;
        if (ctx.PreferMain && !ReferenceEquals(ctx.Set, ctx.Main))
        {
            var m = ctx.Main.IndexOf(field);
            if (m >= 0)
            {
                type = ctx.Main.Fields[m].Type;
                return ctx.MainRow?[m];
            }
        }
        var i = ctx.Set.IndexOf(field);
        if (i >= 0)
        {
            type = ctx.Set.Fields[i].Type;
            return ctx.Current?[i];
        }
        if (!ReferenceEquals(ctx.Set, ctx.Main))
        {
            var j = ctx.Main.IndexOf(field);
            if (j >= 0)
            {
                type = ctx.Main.Fields[j].Type;
                return ctx.MainRow?[j];
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the same sets as Lookup, without reading a value.
    /// </summary>
    private static bool Exists(Context ctx, string? field) =>
        ctx.Set.IndexOf(field) >= 0 || !ReferenceEquals(ctx.Set, ctx.Main) && ctx.Main.IndexOf(field) >= 0;

    /// <summary>
    /// Orders by each group field found, using the same trimmed upper-case keys as Emit, then by
    /// SortField. LINQ ordering is stable, so ties keep data order; when no field is found the rows
    /// keep their order.
    /// </summary>
    private static List<object[]> Sort(ReportLayout layout, ReportDataSet data)
    {
        IEnumerable<object[]> source = data.Rows;
        IOrderedEnumerable<object[]>? ordered = null;
        foreach (var group in layout.Groups)
        {
            var i = data.IndexOf(group.Field);
            if (i < 0) continue;
            ordered = ordered is null
                ? source.OrderBy(r => Key(r, i), ValueComparer.Instance)
                : ordered.ThenBy(r => Key(r, i), ValueComparer.Instance);
        }
        var s = data.IndexOf(layout.SortField);
        if (s >= 0)
            ordered = ordered is null
                ? layout.SortDescending ? source.OrderByDescending(r => r[s], ValueComparer.Instance) : source.OrderBy(r => r[s], ValueComparer.Instance)
                : layout.SortDescending ? ordered.ThenByDescending(r => r[s], ValueComparer.Instance) : ordered.ThenBy(r => r[s], ValueComparer.Instance);
        return (ordered ?? source).ToList();
    }

    /// <summary>Clave de agrupado: textos sin espacios a los lados y en mayúsculas.</summary>
    private static object? Key(object[] row, int index) =>
        index < 0 ? null : row[index] is string s ? s.Trim().ToUpperInvariant() : row[index];

    /// <summary>
    /// Other numeric types give null; the double and float casts throw OverflowException for NaN,
    /// infinity or values beyond decimal.
    /// </summary>
    private static decimal? ToDecimal(object? v) => v switch
    {
        decimal d => d,
        int i => i,
        long l => l,
        double db => (decimal)db,
        float f => (decimal)f,
        short sh => sh,
        _ => null,
    };

    private static string FieldText(Context ctx, string? field, ReportFormat format)
    {
        // An unknown field renders as «field?» so layout mistakes show on the page.
        if (!Exists(ctx, field)) return field is not null ? "«" + field + "?»" : "";
        return FormatValue(Lookup(ctx, field, out var type), format, type ?? ReportFieldType.Text);
    }

    private static string? ImageValue(Context ctx, string field) => Lookup(ctx, field, out _) switch
    {
        byte[] { Length: > 0 } bytes => Convert.ToBase64String(bytes),
        string { Length: > 0 } s => s,
        _ => null,
    };

    /// <summary>
    /// "lista.campo" retargets the total to that child list of the main set over all its rows.
    /// Count counts every scope row when the field is unknown, otherwise non-null values. Other
    /// aggregates use only numeric values: 10, null and 5 sum to 15 and average 7.5. A sum of
    /// nothing is 0; average, min and max of nothing print "".
    /// </summary>
    private static string TotalText(ReportElement el, IReadOnlyList<int> scope, Context ctx)
    {
        var set = ctx.Set;
        IReadOnlyList<object[]> rows = ctx.Rows;
        var field = el.Field;
        if (field is not null)
        {
            // "lista.campo" totaliza toda la lista hija.
            var dot = field.IndexOf('.');
            if (dot > 0 && ctx.Main.Lists.TryGetValue(field[..dot], out var list))
            {
                set = list;
                rows = list.Rows;
                field = field[(dot + 1)..];
                scope = Range(0, list.Rows.Count);
            }
        }
        var i = set.IndexOf(field);
        if (el.Aggregate == ReportAggregate.Count)
            return FormatValue(i < 0 ? scope.Count : scope.Count(r => rows[r][i] is not null),
                el.Format == ReportFormat.Auto ? ReportFormat.Number : el.Format, ReportFieldType.Number);
        // The marker shows the field as written, list prefix included.
        if (i < 0) return el.Field is not null ? "«" + el.Field + "?»" : "";
        var values = scope.Select(r => ToDecimal(rows[r][i])).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        decimal? result = el.Aggregate switch
        {
            ReportAggregate.Average => values.Count != 0 ? values.Average() : null,
            ReportAggregate.Min => values.Count != 0 ? values.Min() : null,
            ReportAggregate.Max => values.Count != 0 ? values.Max() : null,
            _ => values.Sum(),
        };
        return result.HasValue ? FormatValue(result.Value, el.Format, set.Fields[i].Type) : "";
    }

    /// <summary>
    /// Auto picks the format from the field type. A format that does not fit the value falls
    /// through to the generic date or number output below.
    /// </summary>
    public static string FormatValue(object? value, ReportFormat format, ReportFieldType type)
    {
        if (value is null) return "";
        if (format == ReportFormat.Auto)
            format = type switch
            {
                ReportFieldType.Money => ReportFormat.Money,
                ReportFieldType.Number => ReportFormat.Number,
                ReportFieldType.Date => ReportFormat.Date,
                ReportFieldType.DateTime => ReportFormat.DateTime,
                _ => ReportFormat.Text,
            };
        if (value is bool b) return b ? "Sí" : "No";
        if (value is byte[]) return "";
        var number = ToDecimal(value);
        DateTime? date = value switch
        {
            DateTime dt => dt,
            DateOnly d => d.ToDateTime(TimeOnly.MinValue),
            _ => null,
        };
        switch (format)
        {
            case ReportFormat.Money when number is { } money:
                // Math.Round defaults to banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4;
                // the sign sits before the symbol.
                return (money < 0 ? "-$ " : "$ ") + Math.Abs(Math.Round(money, 0)).ToString("N0", Culture);
            case ReportFormat.Number when number is { } num:
                // Whole numbers get grouping and no decimals; others keep up to three decimals.
                return num.ToString(num == decimal.Truncate(num) ? "N0" : "#,##0.###", Culture);
            case ReportFormat.Decimal2 when number is { } dec:
                return dec.ToString("N2", Culture);
            case ReportFormat.Percent when number is { } pct:
                return pct.ToString("0.##", Culture) + " %";
            case ReportFormat.Date when date is { } day:
                return day.ToString("dd/MM/yyyy", Culture);
            case ReportFormat.DateTime when date is { } moment:
                return moment.ToString(value is DateOnly ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm", Culture);
        }
        if (date is { } t)
            return t.ToString(value is DateOnly || t.TimeOfDay == TimeSpan.Zero ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm", Culture);
        if (number is { } v)
            return v.ToString(v == decimal.Truncate(v) ? "0" : "0.###", Culture);
        return Convert.ToString(value, Culture) ?? "";
    }

    /// <summary>
    /// Group 1 matches {field} of 1 to 60 characters without braces; group 2 matches [Variable] of
    /// 1 to 20 characters without brackets.
    /// </summary>
    [GeneratedRegex(@"\{([^{}]{1,60})\}|\[([^\[\]]{1,20})\]")]
    private static partial Regex Tokens();

    /// <summary>Reemplaza <c>{campo}</c> por su valor y <c>[Variable]</c> por los datos de la página; sin página, [Pagina] y [Paginas] miden como "00".</summary>
    private static string Expand(string? text, Context ctx, PageVars? vars)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return Tokens().Replace(text, m =>
        {
            // An unknown {field} stays as written.
            if (m.Groups[1].Success)
                return Exists(ctx, m.Groups[1].Value)
                    ? FormatValue(Lookup(ctx, m.Groups[1].Value, out var type), ReportFormat.Auto, type ?? ReportFieldType.Text)
                    : m.Value;
            if (vars is null)
            {
                var name = Fold(m.Groups[2].Value);
                return name is "PAGINA" or "PAGINAS" ? "00" : m.Value;
            }
            // Names are folded, so [página] and [PAGINA] match; unknown variables stay as written.
            return Fold(m.Groups[2].Value) switch
            {
                "PAGINA" => vars.Page.ToString(Culture),
                "PAGINAS" => vars.Pages.ToString(Culture),
                "NEGOCIO" => vars.Info.BusinessName,
                "NIT" => vars.Info.BusinessTaxId ?? "",
                "REPORTE" => vars.Info.ReportName,
                "DESDE" => vars.Info.From?.ToString("dd/MM/yyyy", Culture) ?? "",
                "HASTA" => vars.Info.To?.ToString("dd/MM/yyyy", Culture) ?? "",
                "FECHA" => vars.Info.PrintedLocal.ToString("dd/MM/yyyy", Culture),
                "HORA" => vars.Info.PrintedLocal.ToString("HH:mm", Culture),
                _ => m.Value,
            };
        });
    }

    /// <summary>Mayúsculas y sin tildes, para comparar textos.</summary>
    private static string Fold(string s)
    {
        var sb = new StringBuilder(s.Length);
        // FormD splits accented letters into base letter and mark, and the marks are dropped, so "
        // página " becomes PAGINA.
        foreach (var ch in s.Trim().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToUpperInvariant(ch));
        return sb.ToString();
    }

    private sealed class ValueComparer : IComparer<object?>
    {
        public static readonly ValueComparer Instance = new();

        /// <summary>
        /// Nulls sort first. Strings compare case-insensitively in Culture. Numbers of mixed types
        /// compare as decimals, so 5 and 5.0 are equal. Same-type comparables use their own order,
        /// and anything else compares by ToString.
        /// </summary>
        public int Compare(object? x, object? y)
        {
            if (x is null) return y is null ? 0 : -1;
            if (y is null) return 1;
            if (x is string a && y is string b) return string.Compare(a, b, Culture, CompareOptions.IgnoreCase);
            if (ToDecimal(x) is { } dx && ToDecimal(y) is { } dy) return dx.CompareTo(dy);
            if (x is IComparable c && x.GetType() == y.GetType()) return c.CompareTo(y);
            return string.Compare(x.ToString(), y.ToString(), Culture, CompareOptions.IgnoreCase);
        }
    }
}
