/*
 * Builds the factory's default banded design for each available business report. FactoryDesigns
 * pairs each available catalog report with its source key and the layout from Layout. Layout picks
 * page size, orientation and font from the report's column count and weights. It then walks the
 * columns left to right, placing each column's title, detail cell and totals cell at the same x
 * offset. Finally it adds the header, detail, totals and footer bands in that order and normalizes
 * the layout.
 */
using Lanverex.Application.Reporting.Documents;
using Lanverex.Contracts;

namespace Lanverex.Application.Reporting.Business;

/// <summary>
/// The <b>factory's built-in designs</b> for the business reports: one per available
/// report, laid out from the report's own columns (<see cref="BusinessReportSource.Fields"/>)
/// — page header with the column titles, one band per printed row, a totals band and a
/// page footer.
/// </summary>
public sealed class BusinessReportDesigns : IFactoryDesignProvider
{
    /// <summary>The factory's key of a report's design: <c>reporte-&lt;the report&gt;</c>.</summary>
    public static string FactoryKey(string reportKey) => $"reporte-{reportKey}";

    /// <summary>
    /// Reports that fail BusinessReportSource.IsAvailable get no factory design.
    /// </summary>
    public IEnumerable<FactoryDesign> FactoryDesigns() =>
        ReportCatalog.All.Where(BusinessReportSource.IsAvailable)
            .Select(def => new FactoryDesign(
                FactoryKey(def.Key), def.Title, def.Subtitle,
                BusinessReportSource.SourceKey(def.Key), Layout(def)));

    /// <summary>The report's design layout: landscape width for many columns, proportional to their widths.</summary>
    public static ReportLayout Layout(ReportDefinition def)
    {
        var columns = BusinessReportColumns.Default(def);
        // Orientation looks at the total weight as well as the count: 4 text and 2 number columns
        // weigh 4×1.8+2 = 9.2, so even 6 columns turn landscape.
        var landscape = columns.Count > 6 || columns.Sum(Weight) > 9.0;
        // Legal paper is used only above 13 columns.
        var layout = new ReportLayout
        {
            PageSize = columns.Count > 13 ? ReportPageSize.Legal : ReportPageSize.Letter,
            Landscape = landscape,
            MarginLeft = 10, MarginRight = 10, MarginTop = 10, MarginBottom = 10,
        };
        var width = layout.ContentWidth;
        // The font shrinks in steps as columns grow: up to 6 gives 8.5, up to 9 gives 7.5, up to
        // 13 gives 7.0, beyond that 6.0.
        var font = columns.Count <= 6 ? 8.5 : columns.Count <= 9 ? 7.5 : columns.Count <= 13 ? 7.0 : 6.0;
        // The row height follows the font: 8.5 gives 4.0+2.5×0.4 = 5.0, and 6.0 gives 4.0.
        var rowHeight = Math.Round(4.0 + ((font - 6.0) * 0.4), 1);

        var header = new ReportBand { Kind = ReportBandKind.PageHeader, Height = 31 };
        header.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Text, Text = "[Negocio]", X = 0, Y = 0,
            Width = width * 0.6, Height = 5.5, FontSize = 9, Color = "#5b6b80",
        });
        header.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Text, Text = "Impreso el [Fecha] a las [Hora]", X = width * 0.6, Y = 0,
            Width = width * 0.4, Height = 5.5, FontSize = 8, Align = ReportTextAlign.Right, Color = "#5b6b80",
        });
        header.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Text, Text = "[Reporte]", X = 0, Y = 5, Width = width, Height = 8,
            FontSize = 14, Bold = true, Color = "#2b4c7e",
        });
        header.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Text, Text = "{Notas}", X = 0, Y = 13, Width = width, Height = 7.5,
            FontSize = 7.5, Color = "#5b6b80", WordWrap = true,
        });
        header.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Line, X = 0, Y = 21, Width = width, Height = 0,
            BorderWidth = 1, Color = "#2b4c7e",
        });

        // Every column adds its value cell to this single detail band, printed once per data row.
        var item = new ReportBand { Kind = ReportBandKind.Detail, Height = rowHeight, AlternateBackground = "#f2f5fa" };
        // This band is extra tall so the rule at Y 0.5 sits above the total cells starting at Y
        // 1.5. It prints only when the data set's TieneTotales flag is true.
        var totals = new ReportBand { Kind = ReportBandKind.ReportFooter, Height = rowHeight + 2.5, VisibleWhen = "TieneTotales" };
        totals.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Line, X = 0, Y = 0.5, Width = width, Height = 0,
            BorderWidth = 0.75, Color = "#2b4c7e",
        });

        // On a totals report each cell is drawn twice, bold and plain, and the row's
        // «Destacado» flag decides which one shows.
        var section = def.Section;
        var strongCapable = section == ReportSection.Accounting;

        // Size is the width of one weight unit. With no columns it stays 0 and the loop below adds
        // nothing.
        var size = columns.Count == 0 ? 0 : width / columns.Sum(Weight);
        var x = 0.0;
        foreach (var column in columns)
        {
            // Example: width 180 over weight 9 gives size 20, so a text column gets 36 and a
            // number column 20.
            var cellWidth = Math.Round(size * Weight(column), 2);
            var alignment = column.Kind is ExportColumnKind.Number or ExportColumnKind.Money ? ReportTextAlign.Right : ReportTextAlign.Left;
            // Each element is one unit narrower than its cell to leave a gap, but never narrower
            // than 1.
            var w = Math.Max(1, cellWidth - 1.0);
            // A column with a variable header binds to its «Titulo» field, which
            // BusinessReportSource fills with the table's actual header.
            header.Elements.Add(!column.HasVariableHeader ? new ReportElement
            {
                Kind = ReportElementKind.Text, Text = column.Header, X = x, Y = 22,
                Width = w, Height = 8, Bold = true, Align = alignment, FontSize = font, WordWrap = true,
            } : new ReportElement
            {
                Kind = ReportElementKind.Field, Field = column.FieldName + BusinessReportSource.TitleField, X = x, Y = 22,
                Width = w, Height = 8, Bold = true, Align = alignment, FontSize = font, WordWrap = true,
            });
            var grow = column.Kind == ExportColumnKind.Text;
            // Only accounting reports get the paired bold and plain cells, because only their
            // field list includes «Destacado».
            if (strongCapable)
            {
                item.Elements.Add(Detail(column.FieldName, x, w, alignment, grow, strong: true, when: BusinessReportSource.StrongField));
                item.Elements.Add(Detail(column.FieldName, x, w, alignment, grow, strong: false, when: "!" + BusinessReportSource.StrongField));
            }
            else
            {
                item.Elements.Add(Detail(column.FieldName, x, w, alignment, grow, strong: false, when: null));
            }
            // Each total cell reads the «Pie»-prefixed field holding that column's value from the
            // table's totals row.
            totals.Elements.Add(new ReportElement
            {
                Kind = ReportElementKind.Field, Field = BusinessReportSource.TotalPrefix + column.FieldName,
                X = x, Y = 1.5, Width = w, Height = rowHeight - 0.5, Bold = true, Align = alignment,
                FontSize = font, WordWrap = grow, CanGrow = grow,
            });
            // X advances by the rounded cell width, so each cell starts where the previous one
            // ended.
            x += cellWidth;
        }

        // This rule at 30.5 sits below the column titles at Y 22 (height 8) and inside the
        // header's height of 31.
        header.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Line, X = 0, Y = 30.5, Width = width, Height = 0,
            BorderWidth = 0.5, Color = "#9aa8bb",
        });

        var footer = new ReportBand { Kind = ReportBandKind.PageFooter, Height = 7 };
        footer.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Text, Text = "[Reporte]", X = 0, Y = 2, Width = width / 2, Height = 4.5,
            FontSize = 7.5, Color = "#5b6b80",
        });
        footer.Elements.Add(new ReportElement
        {
            Kind = ReportElementKind.Text, Text = "Página [Página] de [Páginas]", X = width / 2, Y = 2,
            Width = width / 2, Height = 4.5, FontSize = 7.5, Align = ReportTextAlign.Right, Color = "#5b6b80",
        });

        // Bands are added in print order: header, detail, totals, footer.
        layout.Bands.Add(header);
        layout.Bands.Add(item);
        layout.Bands.Add(totals);
        layout.Bands.Add(footer);
        layout.Normalize();
        return layout;

        // Text columns get 1.8 times the width of number and money columns, and dates get 1.15.
        static double Weight(BusinessColumn column) => column.Kind switch
        {
            ExportColumnKind.Text => 1.8,
            ExportColumnKind.Date => 1.15,
            _ => 1.0,
        };

        // A local function that captures rowHeight and font, so every detail cell shares them. Its
        // cells start at 0.4 and are 0.8 shorter than the row.
        ReportElement Detail(
            string field, double cx, double cw, ReportTextAlign align, bool grow, bool strong, string? when) => new()
        {
            Kind = ReportElementKind.Field, Field = field, X = cx, Y = 0.4,
            Width = cw, Height = rowHeight - 0.8, Align = align, FontSize = font, Bold = strong,
            WordWrap = grow, CanGrow = grow, VisibleWhen = when,
        };
    }
}
