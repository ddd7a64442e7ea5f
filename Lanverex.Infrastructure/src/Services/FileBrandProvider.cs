/*
 * Loads a brand pack from a folder: brand.json is parsed, a missing icon file is blanked out, and
 * the logo is flagged wide when its width-to-height ratio exceeds 1.6. LogoShape computes that
 * ratio by reading only PNG or JPEG headers or the SVG root tag. The root folder and parsed brand
 * are held together in one field that Reload replaces, and ResolveAsset maps file names to
 * existing files inside that root only.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;

namespace Lanverex.Infrastructure.Services;

/// <summary>
/// Lee el paquete de marca de una carpeta (brand.json + assets) y lo expone como el
/// catálogo de la marca. Cambiar de marca es apuntar a otra carpeta con <see cref="Reload"/>.
/// </summary>
public sealed class FileBrandProvider : IBrandProvider
{
    /// <summary>
    /// Web defaults match property names case-insensitively; comments in brand.json are skipped
    /// instead of failing the parse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private readonly ILogger<FileBrandProvider> _logger;
    /// <summary>
    /// Root and brand are kept in one tuple so Reload replaces both with a single assignment; Load
    /// always sets Root.
    /// </summary>
    private (string? Root, BrandDto Brand) _current;

    public FileBrandProvider(string brandDirectory, ILogger<FileBrandProvider> logger)
    {
        _logger = logger;
        _current = Load(brandDirectory);
        logger.LogInformation("Paquete de marca {BrandId} cargado desde {Path}", _current.Brand.Id, _current.Root);
    }

    public BrandDto Current => _current.Brand;
    public string? Root => _current.Root;

    public void Reload(string brandDirectory)
    {
        // Load runs before the assignment, so if the new folder fails to load the previous pack
        // stays current.
        _current = Load(brandDirectory);
        _logger.LogInformation("Paquete de marca cambiado a {BrandId} ({Path})", _current.Brand.Id, _current.Root);
    }

    /// <summary>
    /// Example: with root "/b/default", "../other/x.png" resolves to "/b/other/x.png", which lacks
    /// the "/b/default/" prefix and returns null. The trailing separator stops "/b/default2" from
    /// passing, and a rooted file argument is caught the same way.
    /// </summary>
    public string? ResolveAsset(string file)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;
        var root = _current.Root!;
        var full = Path.GetFullPath(Path.Combine(root, file));
        // nunca permitir salir de la carpeta del paquete
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        return File.Exists(full) ? full : null;
    }

    /// <summary>
    /// Throws FileNotFoundException when brand.json is absent and InvalidOperationException when it
    /// deserializes to null.
    /// </summary>
    private static (string? Root, BrandDto Brand) Load(string brandDirectory)
    {
        var root = Path.GetFullPath(brandDirectory);
        var json = Path.Combine(root, "brand.json");
        if (!File.Exists(json))
            throw new FileNotFoundException($"No se encontró el paquete de marca en {json}.", json);

        var brand = JsonSerializer.Deserialize<BrandDto>(File.ReadAllText(json), Json)
            ?? throw new InvalidOperationException("brand.json vacío o inválido.");
        var icon = string.IsNullOrWhiteSpace(brand.IconFile) || !File.Exists(Path.Combine(root, brand.IconFile))
            ? "" : brand.IconFile;
        var logoPath = Path.Combine(root, brand.LogoFile);
        // A null ratio fails the pattern, so unreadable logos count as not wide; 400x200 gives 2.0
        // and is wide, 300x300 gives 1.0 and is not.
        return (root, brand with { IconFile = icon, LogoIsWide = File.Exists(logoPath)
            && LogoShape.AspectRatio(logoPath) is > 1.6 });
    }
}

/// <summary>
/// Lee las proporciones del logo sin librerías de imagen, para decidir cuál presentación
/// usar. El PNG y el JPG se leen de su cabecera; el SVG es XML y se lee de su viewBox.
/// </summary>
public static partial class LogoShape
{
    /// <summary>
    /// Chooses the parser by extension; unknown extensions and any read or parse exception yield
    /// null.
    /// </summary>
    public static double? AspectRatio(string path)
    {
        try
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png": return Png(File.ReadAllBytes(path));
                case ".jpg": case ".jpeg": return Jpeg(File.ReadAllBytes(path));
                case ".svg": return Svg(File.ReadAllText(path));
                default: return null;
            }
        }
        catch (Exception)
        {
            // una imagen que no se puede leer no debe tumbar el arranque: se usa la alterna.
            return null;
        }
    }

    /// <summary>
    /// Needs at least 24 bytes; width and height are the big-endian 32-bit values at offsets 16 and
    /// 20 of the IHDR chunk, so 800x200 gives 4.0.
    /// </summary>
    private static double? Png(byte[] b)
    {
        if (b.Length < 24 || b[1] != (byte)'P' || b[2] != (byte)'N' || b[3] != (byte)'G') return null;
        return Ratio(System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(16)),
            System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(20)));
    }

    /// <summary>
    /// Starts after the two-byte start marker, steps one byte past non-0xFF data, and otherwise
    /// skips each segment by 2 plus its length; in an SOF segment the height sits at i+5 and the
    /// width at i+7.
    /// </summary>
    private static double? Jpeg(byte[] b)
    {
        var i = 2;
        while (i + 9 < b.Length)
        {
            if (b[i] != 0xFF) { i++; continue; }
            var marker = b[i + 1];
            var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 2));
            // los segmentos SOFn llevan las dimensiones; C4, C8 y CC no son SOF.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return Ratio(System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 7)),
                    System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 5)));
            i += 2 + length;
        }
        return null;
    }

    /// <summary>
    /// viewBox "0 0 120 40" splits into four parts and gives 120/40 = 3.0; without a usable viewBox
    /// it falls back to the width and height attributes.
    /// </summary>
    private static double? Svg(string text)
    {
        var tag = SvgTag().Match(text);
        if (!tag.Success) return null;
        var viewBox = ViewBox().Match(tag.Value);
        if (viewBox.Success)
        {
            var parts = viewBox.Groups[1].Value.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 4 && Number(parts[2]) is { } w && Number(parts[3]) is { } h)
                return Ratio(w, h);
        }
        if (Number(Attribute(tag.Value, "width")) is not { } width
            || Number(Attribute(tag.Value, "height")) is not { } height)
            return null;
        return Ratio(width, height);
    }

    private static string? Attribute(string tag, string name)
    {
        // The leading whitespace keeps "stroke-width" from matching "width", and only digits and
        // dots are captured, so "100px" yields "100".
        var m = System.Text.RegularExpressions.Regex.Match(tag, $"\\s{name}\\s*=\\s*[\"']\\s*([0-9.]+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m is { Success: true } ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Invariant culture makes "1.5" parse on any locale; zero, negative, null or unparsable input
    /// gives null.
    /// </summary>
    private static double? Number(string? s) => double.TryParse(s,
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
        && v > 0 ? v : null;

    private static double? Ratio(double width, double height) =>
        width > 0 && height > 0 ? width / height : null;

    [System.Text.RegularExpressions.GeneratedRegex(@"<svg\b[^>]*>",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex SvgTag();

    [System.Text.RegularExpressions.GeneratedRegex(@"viewBox\s*=\s*[""']([^""']+)[""']",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex ViewBox();
}
