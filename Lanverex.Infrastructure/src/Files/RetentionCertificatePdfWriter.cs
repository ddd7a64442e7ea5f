using System.Globalization;
using System.Runtime.CompilerServices;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;

namespace Lanverex.Infrastructure.Files;

/// <summary>
/// Writes the period retention certificate — the document a supplier files by
/// to justify the withholding on their return. Built on the document-kit's
/// shared palette and logo, so it reads as a Lanverex operational report. The
/// legal wording depends on the type: the certificate covers DIAN renta and IVA
/// and the municipal ICA withholding, and each is led to its own authority and rule.
/// </summary>
internal sealed class RetentionCertificatePdfWriter : IRetentionCertificateRenderer
{
    private const string Family = "Arial";
    private static readonly XColor Ink = XColor.FromArgb(0x1E, 0x29, 0x3B);
    private static readonly XColor Muted = XColor.FromArgb(0x64, 0x74, 0x8B);
    private static readonly XColor Rule = XColor.FromArgb(0xCB, 0xD5, 0xE1);
    private static readonly XColor Band = XColor.FromArgb(0xF1, 0xF5, 0xF9);
    private static readonly XColor Accent = XColor.FromArgb(0x1E, 0x40, 0xAF);

    static RetentionCertificatePdfWriter()
    {
        // The kit's static constructor registers the font mapping; PdfSharp 6
        // needs it before any font is used, whoever calls first.
        RuntimeHelpers.RunClassConstructor(typeof(ReportExporter).TypeHandle);
    }

    /// <summary>Amounts are in the agent's currency, as the certificates are.</summary>
    private static CultureInfo Culture => CountryFormat.Culture;

    /// <summary>
    /// Draws the logo vertically centred in a band `height` tall and at most four times as wide.
    /// Returns the horizontal room it took plus a 10pt gap, or 0 when nothing was drawn, so the
    /// caller can add the result to the text's x. With height 32 the box is 128×32; a logo fitted
    /// to 100 wide returns 110.
    /// </summary>
    private static double DrawLogo(XGraphics g, byte[]? logo, double x, double y, double height)
    {
        if (logo is not { Length: > 0 } || LogoImage.Size(logo) is null) return 0; // PdfSharp cannot decode animated or CMYK files
        try
        {
            using var image = XImage.FromStream(new MemoryStream(logo));
            // A logo fitted to 20pt high inside the 32pt band is placed 6pt below `y`.
            var (drawnWidth, drawnHeight) = LogoImage.Fit(logo, maxWidth: height * 4, maxHeight: height);
            g.DrawImage(image, x, y + (height - drawnHeight) / 2, drawnWidth, drawnHeight);
            return drawnWidth + 10;
        }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException or ArgumentException)
        {
            return 0; // an undecodable logo must not fail the certificate
        }
    }

    /// <summary>
    /// Rounds to whole units and groups digits by the country culture. Negatives get the
    /// typographic minus sign before the dollar sign rather than a hyphen after it.
    /// </summary>
    private static string Money(decimal v) =>
        (v < 0 ? "−$" : "$") + Math.Abs(v).ToString("N0", Culture);

    /// <summary>
    /// Everything is drawn on one page, and the bytes of the saved PDF are returned.
    /// </summary>
    public byte[] Render(RetentionCertificateData d)
    {
        using var doc = new PdfDocument();
        doc.Info.Creator = "Lanverex";
        doc.Info.Title = $"{d.Title} · {d.Period}";

        var page = doc.AddPage();
        page.Width = XUnit.FromMillimeter(215.9); // US Letter — the certificates' format
        page.Height = XUnit.FromMillimeter(279.4);
        using var g = XGraphics.FromPdfPage(page);

        // There are 48pt margins on each side: Letter is 612pt wide, so `inner` is 516.
        double width = page.Width.Point, inner = width - 96;
        var regular = new XFont(Family, 9);
        var small = new XFont(Family, 7.5);
        var bold = new XFont(Family, 9, XFontStyleEx.Bold);
        var ink = new XSolidBrush(Ink);
        var muted = new XSolidBrush(Muted);

        // Letterhead: logo (when the agent set one), name and tax id.
        double top = 48, textX = 48 + DrawLogo(g, d.Logo, 48, top, 32);
        g.DrawString(d.Agent, new XFont(Family, 14, XFontStyleEx.Bold), ink, new XPoint(textX, top + 12));
        // Blank parts are dropped so no separator dangles. With both parts blank the line is
        // empty.
        var identity = string.Join(" · ", new[] { d.AgentTaxId, d.AgentAddress }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        g.DrawString(identity, new XFont(Family, 9), muted, new XPoint(textX, top + 26));

        g.DrawString("Fecha de expedición", small, muted,
            new XRect(48, top + 2, inner, 10), XStringFormats.TopRight);
        // Invariant culture keeps the slashes whatever the country culture uses.
        g.DrawString(d.IssuedOn.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
            bold, ink, new XRect(48, top + 14, inner, 12), XStringFormats.TopRight);

        top += 38;
        g.DrawLine(new XPen(Rule, 0.8), 48, top, width - 48, top);
        top += 18;
        g.DrawString(d.Title.ToUpperInvariant(), new XFont(Family, 12, XFontStyleEx.Bold),
            new XSolidBrush(Accent), new XRect(48, top, inner, 16), XStringFormats.TopCenter);
        top += 18;
        g.DrawString(d.Period, new XFont(Family, 10), ink,
            new XRect(48, top, inner, 14), XStringFormats.TopCenter);

        top += 26;
        var half = inner / 2;
        // The band is 92pt high and holds three rows of cells spaced 30pt apart, at offsets 14, 44
        // and 74.
        g.DrawRectangle(new XSolidBrush(Band), 48, top, inner, 92);
        void Cell(string label, string value, double x, double y)
        {
            g.DrawString(label, small, muted, new XPoint(x, y));
            // Portion: keep the value between the label and the cell edge.
            var portion = string.IsNullOrWhiteSpace(value) ? "—" : value;
            // Each pass after the first drops one real character, because the previous ellipsis is
            // among the two removed. Text stops shrinking at four characters even if it still
            // overflows.
            while (portion.Length > 4 && g.MeasureString(portion, bold).Width > half - 8)
                portion = portion[..^2] + "…";
            g.DrawString(portion, bold, ink, new XPoint(x, y + 12));
        }
        Cell("Agente retenedor", d.Agent, 58, top + 14);
        Cell("NIT del agente retenedor", d.AgentTaxId, 58 + half, top + 14);
        Cell("A quien se le practicó la retención", d.Supplier, 58, top + 44);
        Cell("NIT o documento", d.SupplierTaxId, 58 + half, top + 44);
        Cell("Dirección del agente retenedor", d.AgentAddress, 58, top + 74);
        Cell("Ciudad donde se consignó la retención", d.City, 58 + half, top + 74);

        // The table. The third numeric column is whatever the basis column is
        // called on that type, so every number on the page stays verifiable.
        top += 108;
        var kind = d.Kind;
        var headers = new[]
        {
            "Concepto",
            kind == RetentionType.Vat ? "Valor de las facturas" : "Valor del pago",
            kind == RetentionType.Vat ? "IVA facturado" : "Base de retención",
            "Tarifa",
            "Valor retenido",
        };
        // The fractions sum to 1.00, so the columns fill `inner`. The array is index-parallel to
        // `headers` and is also used by Row.
        double[] columns = [inner * .36, inner * .17, inner * .17, inner * .12, inner * .18];
        g.DrawRectangle(new XSolidBrush(Accent), 48, top, inner, 20);
        double cellX = 48;
        for (int i = 0; i < headers.Length; i++)
        {
            // 6pt padding on each side. The concept is left-aligned and figures are right-aligned
            // so they line up under their headings.
            g.DrawString(headers[i], bold, XBrushes.White,
                new XRect(cellX + 6, top + 5, columns[i] - 12, 12),
                i == 0 ? XStringFormats.TopLeft : XStringFormats.TopRight);
            cellX += columns[i];
        }

        top += 26;
        foreach (var line in d.Lines)
        {
            // Example of the ICA rate: RatePercent 0.966 prints as 9.66 ‰.
            Row(new[]
            {
                line.Concept, Money(line.Payment), Money(line.Base),
                // ICA is reported as a rate per thousand, so it is shown that
                // way instead of as a percentage.
                kind == RetentionType.Ica
                    ? (line.RatePercent * 10).ToString("0.##", Culture) + " ‰"
                    : line.RatePercent.ToString("0.##", Culture) + " %",
                Money(line.Amount),
            }, regular);
            top += 16;
            // The rule sits 3pt above the next row's top, so it underlines the row just drawn.
            g.DrawLine(new XPen(Rule, 0.4), 48, top - 3, width - 48, top - 3);
        }

        // Payment and base are summed from the lines, while the withheld figure is d.Withheld. The
        // rate cell stays blank.
        Row(["Total retenido", Money(d.Lines.Sum(l => l.Payment)), Money(d.Lines.Sum(l => l.Base)), "", Money(d.Withheld)], bold);
        top += 16;
        // This row appears only when there are reversals. The amount is negated, so a positive
        // Reversed prints with the minus sign.
        if (d.Reversed != 0)
        {
            Row(["Menos: devoluciones y notas crédito", "", "", "", Money(-d.Reversed)], regular);
            top += 16;
        }

        top += 6;
        g.DrawRectangle(new XSolidBrush(Accent), 48, top, inner, 28);
        g.DrawString("VALOR NETO RETENIDO", new XFont(Family, 10, XFontStyleEx.Bold), XBrushes.White,
            new XPoint(60, top + 18));
        g.DrawString(Money(d.Net), new XFont(Family, 13, XFontStyleEx.Bold), XBrushes.White,
            new XRect(48, top + 7, inner - 12, 16), XStringFormats.TopRight);
        top += 44;

        // A blank city counts as none, so the sentence ends without "de" or "en".
        var city = string.IsNullOrWhiteSpace(d.City) ? null : d.City;
        var consignee = kind == RetentionType.Ica
            ? city is null ? "Las retenciones de este certificado se declaran y consignan al municipio."
                           : $"Las retenciones de este certificado se declaran y consignan al municipio de {city}."
            : city is null ? "Las retenciones de este certificado se declaran y consignan a la DIAN."
                           : $"Las retenciones de este certificado se declaran y consignan a la DIAN en {city}.";
        // The default arm covers every kind other than Income and Vat, including MunicipalIca.
        var authority = kind switch
        {
            RetentionType.Source => "Se expide según el artículo 381 del Estatuto Tributario.",
            RetentionType.Vat =>
                "Se expide según el artículo 381 del Estatuto Tributario y el artículo 1.6.1.12.13 del Decreto 1625 de 2016.",
            // No national code article states the municipal certificate's content,
            // so it is attributed to the municipal rule that adopts the retention
            // machinery, not to an article that does not cover it.
            _ =>
                "Se expide según las normas del impuesto de industria y comercio del municipio, que remiten a las de la retención en la fuente.",
        };
        // XTextFormatter wraps the sentence inside the 40pt box; it accepts only top-left layout.
        new XTextFormatter(g).DrawString(
            $"{consignee} {authority}",
            regular, ink, new XRect(48, top, inner, 40), XStringFormats.TopLeft);
        top += 40;

        // Whatever follows anchors to the page foot whenever there is room, so
        // the rule, its legend and the computer-generated notice keep one
        // vertical position whatever the detail block above occupied — even one
        // wrapping to a second line.
        double anchored = top + 30;
        // Letter is 792pt high, so the foot position is 672. When the content ends lower, it is
        // 30pt below the content instead.
        top = Math.Max(anchored, page.Height.Point - 120);
        // A company gets the computer-issued notice. Any other agent gets a signature line with
        // its name.
        if (d.AgentIsCompany)
            new XTextFormatter(g).DrawString(
                "Certificado expedido por computador sin firma autógrafa (artículo 1.6.1.12.12 del Decreto 1625 de 2016).",
                small, muted, new XRect(48, top + 10 + 30, inner, 20), XStringFormats.TopLeft);
        else
        {
            top += 40;
            // The signature line runs 220pt from the left margin.
            g.DrawLine(new XPen(Ink, 0.6), 48, top, 268, top);
            g.DrawString("Firma del agente retenedor", small, muted, new XPoint(48, top + 11));
            g.DrawString(d.Agent, small, muted, new XPoint(48, top + 21));
        }

        // One table row: the concept is shortened to fit, the figures are right-aligned.
        void Row(string[] cells, XFont font)
        {
            double x = 48;
            for (int i = 0; i < cells.Length; i++)
            {
                var portion = new XRect(x + 6, top, columns[i] - 12, 12);
                // A null cell prints as empty.
                var text = cells[i] ?? "";
                if (i == 0)
                    while (text.Length > 4 && g.MeasureString(text, font).Width > portion.Width)
                        text = text[..^2] + "…";
                g.DrawString(text, font, ink, portion, i == 0 ? XStringFormats.TopLeft : XStringFormats.TopRight);
                x += columns[i];
            }
        }

        using var sink = new MemoryStream();
        // Save leaves the memory stream open so its bytes can be read here; the using disposes it.
        doc.Save(sink, closeStream: false);
        return sink.ToArray();
    }
}
