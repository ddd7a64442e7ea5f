using Lanverex.Contracts;

namespace Lanverex.Reporting;

/// <summary>
/// A report is drawn as the customer asked for it: a ticket, a letter, A4 statement or a
/// label. The <see cref="ReportLayout"/> already models that, but writing a layout by hand
/// means computing every x/y. <see cref="LayoutBuilder"/> does that work:
///
/// <code>
///   var report = LayoutBuilder.Page(ReportPageSize.A4)
///       .Text("INVOICE", size: 14, bold: true)
///       .Space(2)
///       .Band(ReportBandKind.Detail, list: "items")
///       .Pair("Item", "Total", bold: true)
///       .Field("name")
///       .Build();
/// </code>
///
/// Vertical positions inside a band are kept by the builder; horizontal positions come from
/// the call. Heights are computed from the font size, because a form band that does not
/// grow with the text is the classic source of overlap in these reports.
/// </summary>
public sealed class LayoutBuilder
{
    /// <summary>
    /// Current band receiving elements, and the cursor in mm from its top; every element goes at
    /// the cursor, then the cursor moves down by its height.
    /// </summary>
    ReportBand _band;
    double _y;

    LayoutBuilder(ReportLayout layout)
    {
        Layout = layout;
        // Elements added before any Band() call land in this Detail band. Build drops it if it
        // stays empty, because Detail bands are not kept.
        _band = new ReportBand { Kind = ReportBandKind.Detail, Height = 0 };
        Layout.Bands.Add(_band);
    }

    public ReportLayout Layout { get; }

    /// <summary>Base font size for what follows (7.5–9).</summary>
    public double FontSize { get; set; } = 8;

    public double Width => Layout.ContentWidth;

    /// <summary>Roll paper: 58mm or 80mm.</summary>
    public static LayoutBuilder Roll(int paperMm)
    {
        var builder = new LayoutBuilder(new ReportLayout
        {
            PageSize     = paperMm <= 58 ? ReportPageSize.Roll58 : ReportPageSize.Roll80,
            MarginLeft   = 0,
            MarginRight  = 0,
            MarginTop    = 1,
            MarginBottom = 4,
        });
        // Any width above 58 counts as 80 mm roll paper and gets the larger base font.
        builder.FontSize = paperMm <= 58 ? 7.5 : 8.5;
        return builder;
    }

    /// <summary>A sheet: licences, statements, vouchers, invoices, and so on.</summary>
    public static LayoutBuilder Page(ReportPageSize size = ReportPageSize.A4, bool landscape = false)
    {
        var builder = new LayoutBuilder(new ReportLayout
        {
            PageSize = size, Landscape = landscape,
            MarginLeft = 12, MarginRight = 12, MarginTop = 10, MarginBottom = 10,
        });
        builder.FontSize = 9;
        return builder;
    }

    /// <summary>
    /// Label keeps the constructor's default Detail band and sets the font through the initializer.
    /// </summary>
    public static LayoutBuilder Label(double widthMm, double heightMm) => new(new ReportLayout
    {
        PageSize = ReportPageSize.Custom, CustomWidth = widthMm, CustomHeight = heightMm,
        MarginLeft = 1.5, MarginRight = 1.5, MarginTop = 1, MarginBottom = 1,
    }) { FontSize = 8 };

    /// <summary>Opens a new band where the following elements are located. Closes the previous one.</summary>
    public LayoutBuilder Band(ReportBandKind kind = ReportBandKind.Detail, string? list = null, string? when = null, int group = 0)
    {
        _band = new ReportBand { Kind = kind, ListKey = list, VisibleWhen = when, GroupIndex = group, Height = 0 };
        Layout.Bands.Add(_band);
        // A new band starts its own cursor, so element Y values are always relative to their
        // band's top.
        _y = 0;
        return this;
    }

    public ReportBand Current => _band;

    /// <summary>Line height for a given font size.</summary>
    double LineHeight(double size)
        => Math.Round(ReportFonts.LineHeightMm(size) + 0.5, 2); // + a little room between lines

    /// <summary>
    /// Band height only grows. A taller element placed with advance off in Element() is not shrunk
    /// by a later, smaller advance.
    /// </summary>
    void Advance(double height)
    {
        _y += height;
        _band.Height = Math.Max(_band.Height, Math.Round(_y, 2));
    }

    /// <summary>A full line of text (static or with merged fields).</summary>
    public LayoutBuilder Text(string text, double? size = null, bool bold = false, ReportTextAlign align = ReportTextAlign.Left, bool grow = true, string? when = null)
        => Cells([new Cell(0, Width, text: text, align: align, bold: bold, size: size, grow: grow, when: when)]);

    /// <summary>A line that shows a data field (<c>customer.name</c>).</summary>
    public LayoutBuilder Field(string field, double? size = null, bool bold = false, ReportTextAlign align = ReportTextAlign.Left, bool grow = true, string? when = null)
        => Cells([new Cell(0, Width, field: field, align: align, bold: bold, size: size, grow: grow, when: when)]);

    /// <summary>Two texts on one line: the left one in natural flow, the right one aligned. The common "total", "balance".</summary>
    public LayoutBuilder Pair(string left, string right, bool bold = false, double? size = null, string? when = null, double rightShare = 0.42)
        => Cells(
        [
            new Cell(0, Width * (1 - rightShare), text: left, bold: bold, size: size, grow: true, when: when),
            new Cell(Width * (1 - rightShare), Width * rightShare, text: right, align: ReportTextAlign.Right, bold: bold, size: size, grow: true, when: when),
        ]);

    /// <summary>
    /// Columns (<see cref="Cell"/>) positioned by absolute X coordinate within the band — ideal
    /// for row tables. X is relative to the start of the content area.
    /// </summary>
    public LayoutBuilder Cells(params IReadOnlyList<Cell> cells)
    {
        // All cells share one Y. The row advances by the tallest cell's line height so mixed font
        // sizes never overlap the next row.
        var height = 0.0;
        foreach (var c in cells)
        {
            var size = c.Size ?? FontSize;
            var lineHeight = LineHeight(size);
            height = Math.Max(height, lineHeight);
            // When a cell has a Field, its Text is dropped and the element becomes a field. Grow
            // drives both wrapping and growth.
            _band.Elements.Add(new ReportElement
            {
                Kind = c.Field is null ? ReportElementKind.Text : ReportElementKind.Field,
                Text = c.Field is null ? c.Text : null,
                Field = c.Field,
                Format = c.Format,
                X = Math.Round(c.X, 2),
                Y = Math.Round(_y, 2),
                Width = Math.Round(c.Width, 2),
                Height = lineHeight,
                FontSize = size,
                Bold = c.Bold,
                Align = c.Align,
                WordWrap = c.Grow,
                CanGrow = c.Grow,
                VisibleWhen = c.When,
            });
        }

        Advance(height);
        return this;
    }

    /// <summary>"Totals" row: a label on the left and, right-aligned, the value of an aggregate.</summary>
    public LayoutBuilder Total(string label, string field, ReportAggregate aggregate = ReportAggregate.Sum, bool bold = true)
    {
        var size = FontSize;
        var lineHeight = LineHeight(size);
        // Fixed 60/40 split. For a width of 72 mm the label takes 43.2 mm and the value starts at
        // 43.2 mm, 28.8 mm wide.
        _band.Elements.Add(new ReportElement { Kind = ReportElementKind.Text, Text = label, X = 0, Y = _y, Width = Width * 0.6, Height = lineHeight, FontSize = size, Bold = bold });
        _band.Elements.Add(new ReportElement { Kind = ReportElementKind.Total, Field = field, Aggregate = aggregate, X = Width * 0.6, Y = _y, Width = Width * 0.4, Height = lineHeight, FontSize = size, Bold = bold, Align = ReportTextAlign.Right });
        Advance(lineHeight);
        return this;
    }

    /// <summary>Horizontal line across the full content width.</summary>
    public LayoutBuilder Separator(double gap = 1.2, string? when = null)
    {
        // The line sits in the middle of the gap. With the default 1.2 mm it is drawn 0.6 mm below
        // the cursor and the cursor moves 1.2 mm.
        _band.Elements.Add(new ReportElement { Kind = ReportElementKind.Line, X = 0, Y = Math.Round(_y + gap / 2, 2), Width = Width, Height = 0, BorderWidth = 0.6, VisibleWhen = when });
        Advance(gap);
        return this;
    }

    /// <summary>Free vertical space.</summary>
    public LayoutBuilder Space(double mm)
    {
        Advance(mm);
        return this;
    }

    /// <summary>QR code centered with the value of a field (a link, a code, etc.).</summary>
    public LayoutBuilder Qr(string field, double size = 32, string? when = null)
    {
        // One mm of room above and below, hence the size + 2 advance. Width 72 and size 32 centre
        // it at X 20.
        _band.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.QrCode, Field = field,
            X = Math.Round((Width - size) / 2, 2), Y = _y + 1, Width = size, Height = size,
            VisibleWhen = when,
        });
        Advance(size + 2);
        return this;
    }

    /// <summary>Linear barcode (labels, SKU).</summary>
    public LayoutBuilder Barcode(string field, double height = 12, double? width = null, string? when = null)
    {
        // Without a width, the barcode spans the content width but at most 60 mm. Its font size is
        // fixed at 7 whatever FontSize is.
        var w = width ?? Math.Min(Width, 60);
        _band.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Barcode, Field = field,
            X = Math.Round((Width - w) / 2, 2), Y = _y + 1, Width = w, Height = height, FontSize = 7,
            VisibleWhen = when,
        });
        Advance(height + 2);
        return this;
    }

    /// <summary>Centered image from a field (e.g. the business logo); hidden when the field is empty unless a condition is given.</summary>
    public LayoutBuilder Image(string field, double height = 14, double? width = null, string? when = null)
    {
        var w = width ?? Width * 0.6;
        // With no condition, visibility falls back to the field itself.
        _band.Elements.Add(new ReportElement { Kind = ReportElementKind.Image, Field = field, X = Math.Round((Width - w) / 2, 2), Y = _y, Width = w, Height = height, VisibleWhen = when ?? field });
        Advance(height + 1);
        return this;
    }

    /// <summary>Low-level element inserted in this band at its own Y; <paramref name="newRow"/> moves the cursor.</summary>
    public LayoutBuilder Element(ReportElement el, bool newRow = false)
    {
        // The caller's Y is treated as an offset from the cursor and is changed on the passed
        // object itself. Adding the same instance twice shifts it twice.
        el.Y += _y;
        _band.Elements.Add(el);
        if (newRow) Advance(el.Height);
        else _band.Height = Math.Max(_band.Height, Math.Round(el.Y + el.Height, 2));
        return this;
    }

    /// <summary>
    /// Finishes the layout: removes empty bands and normalizes.
    /// <see cref="ReportBandKind.PageHeader"/>, <see cref="ReportBandKind.Detail"/> and
    /// <see cref="ReportBandKind.GroupHeader"/> bands are kept even if they have no elements.
    /// </summary>
    public ReportLayout Build()
    {
        // Bands with neither elements nor height are removed, except Header, Items and Group. A
        // band holding only Space() survives through its height.
        Layout.Bands.RemoveAll(b => b.Elements.Count == 0 && b.Height <= 0
                                     && b.Kind is not (ReportBandKind.PageHeader or ReportBandKind.Detail
                                                       or ReportBandKind.GroupHeader));
        // The zeroing below runs after Normalize, so Normalize's heights for those empty bands are
        // overridden.
        Layout.Normalize();
        // Empty header and group bands keep their place but take no height.
        foreach (var b in Layout.Bands.Where(b => b.Elements.Count == 0 && (b.Kind is ReportBandKind.PageHeader or ReportBandKind.GroupHeader)))
            b.Height = 0;
        // An empty items band without a list takes no height either.
        foreach (var b in Layout.Bands.Where(b => b.Elements.Count == 0 && b.Kind == ReportBandKind.Detail && b.ListKey is null))
            b.Height = 0;
        return Layout;
    }
}

/// <summary>Column segment inside a <see cref="LayoutBuilder.Cells"/> row: absolute position within the band.</summary>
public sealed record Cell
{
    public Cell(double x, double width,
        string? text = null, string? field = null, ReportTextAlign align = ReportTextAlign.Left,
        bool bold = false, double? size = null, ReportFormat format = ReportFormat.Auto,
        bool grow = false, string? when = null)
    {
        (X, Width, Text, Field, Align, Bold, Size, Format, Grow, When) = (x, width, text, field, align, bold, size, format, grow, when);
    }

    public double X { get; }
    public double Width { get; }
    public string? Text { get; }
    public string? Field { get; }
    public ReportTextAlign Align { get; }
    public bool Bold { get; }
    public double? Size { get; }
    public ReportFormat Format { get; }
    public bool Grow { get; }
    public string? When { get; }
}
