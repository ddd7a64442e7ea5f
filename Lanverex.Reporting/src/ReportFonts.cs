using Lanverex.Contracts;
using SixLabors.Fonts;

namespace Lanverex.Reporting;

/// <summary>
/// Letra de los reportes (OpenSans embebida). El diseñador de la app y el motor del programa miden
/// el texto con las mismas llamadas —<c>TextMeasurer.MeasureAdvance</c> sobre la misma letra y tamaño
/// en punto— así que lo que se ve al diseñar es lo que sale impreso.
/// </summary>
public static class ReportFonts
{
    /// <summary>Milímetros por punto tipográfico (25,4 / 72).</summary>
    private const double MmPerPoint = 0.35277777777777775;

    /// <summary>
    /// Fonts are read once, on first use; a missing resource throws then, not at startup.
    /// </summary>
    private static readonly Lazy<FontFamily> Family = new(Load);

    private static FontFamily Load()
    {
        var collection = new FontCollection();
        FontFamily family = default!;
        var assembly = typeof(ReportFonts).Assembly;
        foreach (var style in new[] { "Regular", "Bold", "Italic", "BoldItalic" })
        {
            using var stream = assembly.GetManifestResourceStream($"Fonts/OpenSans-{style}.ttf")
                ?? throw new InvalidOperationException($"Falta la letra OpenSans-{style} en el programa.");
            // All four styles go into one collection, so the family from the last Add can create
            // any of them.
            family = collection.Add(stream);
        }
        return family;
    }

    /// <summary>
    /// Size is clamped to 4–72 points, the same range LineHeightMm uses, so width and line height
    /// agree.
    /// </summary>
    public static Font Font(ReportElement el, double? size = null) => Family.Value.CreateFont(
        (float)Math.Clamp(size ?? el.FontSize, 4, 72),
        (el.Bold, el.Italic) switch
        {
            (true, true) => FontStyle.BoldItalic,
            (true, false) => FontStyle.Bold,
            (false, true) => FontStyle.Italic,
            _ => FontStyle.Regular,
        });

    /// <summary>Altura de una línea, en milímetros, de un texto de ese tamaño.</summary>
    public static double LineHeightMm(double fontSize) => Math.Clamp(fontSize, 4, 72) * 1.22 * MmPerPoint;

    public static double WidthMm(string text, ReportElement el) => WidthMm(text, Font(el));

    private static double WidthMm(string text, Font font) =>
        text.Length == 0 ? 0 : TextMeasurer.MeasureAdvance(text, new TextOptions(font)).Width * MmPerPoint;

    /// <summary>
    /// Parte un renglón para que quepa en el ancho: se corta entre palabras, y las palabras que solas
    /// no caben se cortan por donde quepan. El mismo algoritmo en el motor y en la vista previa.
    /// </summary>
    public static IReadOnlyList<string> Wrap(string text, ReportElement el, double widthMm)
    {
        var lines = new List<string>();
        if (string.IsNullOrEmpty(text)) return lines;
        var font = Font(el);
        // Each input line is its own paragraph; an empty one still yields an empty line, and runs
        // of spaces collapse to one.
        foreach (var paragraph in text.ReplaceLineEndings("\n").Split('\n'))
        {
            var current = "";
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                if (WidthMm(candidate, font) <= widthMm)
                {
                    current = candidate;
                    continue;
                }
                if (current.Length > 0) lines.Add(current);
                current = word;
                // Length > 1 ends the loop, so a single character wider than the width stays on
                // its own line.
                while (current.Length > 1 && WidthMm(current, font) > widthMm)
                {
                    int fit = Fit(current, font, widthMm);
                    lines.Add(current[..fit]);
                    current = current[fit..];
                }
            }
            lines.Add(current);
        }
        return lines;
    }

    /// <summary>El largo del pedazo inicial más largo de <paramref name="text"/> que cabe en el ancho (al menos un carácter).</summary>
    public static int Fit(string text, Font font, double widthMm)
    {
        int lo = 1, hi = text.Length;
        while (lo < hi)
        {
            // Rounding mid up keeps lo moving when hi = lo + 1; lo starts at 1, so at least one
            // character is returned even if none fits.
            int mid = (lo + hi + 1) / 2;
            if (WidthMm(text[..mid], font) <= widthMm) lo = mid;
            else hi = mid - 1;
        }
        return lo;
    }
}
