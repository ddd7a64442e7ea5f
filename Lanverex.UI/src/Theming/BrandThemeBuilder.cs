using Lanverex.Contracts;
using MudBlazor;

namespace Lanverex.UI.Theming;

/// <summary>
/// Construye el tema Material (MudBlazor) y las variables CSS a partir de la identidad visual
/// de la instancia. Es el cimiento del white-label: la aplicación no trae colores "de fábrica";
/// cada instancia marca los suyos en la tabla <c>brand</c> de su BD.
/// </summary>
public static class BrandThemeBuilder
{
    public static MudTheme Build(BrandDto brand)
    {
        // "'Inter', sans-serif" becomes ["Inter", "sans-serif"]: entries are trimmed and their
        // quotes stripped. An empty FontFamily gives an empty array.
        string[] fontFamily = [.. brand.FontFamily.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim('\'', '"'))];

        return new MudTheme
        {
            PaletteLight = Light(brand.Light),
            PaletteDark  = Dark(brand.Dark),
            Typography = new Typography
            {
                Default   = new DefaultTypography  { FontFamily = fontFamily, FontSize = ".9375rem", LineHeight = "1.5" },
                H4        = new H4Typography        { FontFamily = fontFamily, FontSize = "1.75rem", FontWeight = "600", LineHeight = "1.25", LetterSpacing = "-.01em" },
                H5        = new H5Typography        { FontFamily = fontFamily, FontSize = "1.35rem", FontWeight = "600", LineHeight = "1.3" },
                H6        = new H6Typography        { FontFamily = fontFamily, FontSize = "1.1rem",  FontWeight = "600", LineHeight = "1.4" },
                Subtitle1 = new Subtitle1Typography { FontFamily = fontFamily, FontWeight = "500" },
                Subtitle2 = new Subtitle2Typography { FontFamily = fontFamily, FontWeight = "600" },
                Button    = new ButtonTypography    { FontFamily = fontFamily, FontWeight = "600", TextTransform = "none", LetterSpacing = "0" },
            },
            LayoutProperties = new LayoutProperties
            {
                DefaultBorderRadius = "6px",
                AppbarHeight = "64px",
                DrawerWidthLeft = "264px",
            },
        };
    }

    /// <summary>
    /// Accent feeds both Secondary and Tertiary, Background also BackgroundGray, and Surface the
    /// app bar and drawer.
    /// </summary>
    private static PaletteLight Light(BrandTheme t) => new()
    {
        Primary = t.Primary, PrimaryContrastText = t.OnPrimary, Secondary = t.Accent, Tertiary = t.Accent,
        Background = t.Background, BackgroundGray = t.Background, Surface = t.Surface,
        AppbarBackground = t.Surface, AppbarText = t.Text,
        DrawerBackground = t.Surface, DrawerText = t.Text, DrawerIcon = t.TextMuted,
        TextPrimary = t.Text, TextSecondary = t.TextMuted, ActionDefault = t.TextMuted,
        LinesDefault = t.Border, LinesInputs = t.Border, TableLines = t.Border, Divider = t.Border,
        Error = t.Danger, Success = t.Success, Warning = t.Warning,
    };

    /// <summary>
    /// Same mapping as Light, so the two modes differ only in the colours the brand supplies.
    /// </summary>
    private static PaletteDark Dark(BrandTheme t) => new()
    {
        Primary = t.Primary, PrimaryContrastText = t.OnPrimary, Secondary = t.Accent, Tertiary = t.Accent,
        Background = t.Background, BackgroundGray = t.Background, Surface = t.Surface,
        AppbarBackground = t.Surface, AppbarText = t.Text,
        DrawerBackground = t.Surface, DrawerText = t.Text, DrawerIcon = t.TextMuted,
        TextPrimary = t.Text, TextSecondary = t.TextMuted, ActionDefault = t.TextMuted,
        LinesDefault = t.Border, LinesInputs = t.Border, TableLines = t.Border, Divider = t.Border,
        Error = t.Danger, Success = t.Success, Warning = t.Warning,
    };

    /// <summary>
    /// Variables CSS de la marca, inyectadas en el &lt;head&gt; por <c>BrandHead</c>.
    /// Los estilos propios (wwwroot/app.css) las consumen con <c>var(--brand-*)</c>, de modo que
    /// cambiar de cliente no exige tocar CSS, solo la fila de <c>brand</c>.
    /// </summary>
    public static string CssVariables(BrandDto brand, bool dark, int fontScalePercent)
    {
        var c = dark ? brand.Dark : brand.Light;
        var sb = new System.Text.StringBuilder(":root{");
        // Every value passes through Sanitize; names are fixed literals.
        void Var(string name, string value) => sb.Append("--brand-").Append(name).Append(':').Append(Sanitize(value)).Append(';');

        Var("primary", c.Primary);
        Var("on-primary", c.OnPrimary);
        Var("accent", c.Accent);
        Var("bg", c.Background);
        Var("surface", c.Surface);
        Var("text", c.Text);
        Var("text-muted", c.TextMuted);
        Var("border", c.Border);
        Var("danger", c.Danger);
        Var("success", c.Success);
        Var("warning", c.Warning);
        // Always the light primary, whatever the mode.
        Var("strong", brand.Light.Primary);
        // Light primary mixed into a fixed dark base: 16% in dark mode, 22% in light, e.g.
        // "color-mix(in srgb, #3f4752 22%, #0a1226)".
        Var("navy", dark ? $"color-mix(in srgb, {brand.Light.Primary} 16%, #090d18)" : $"color-mix(in srgb, {brand.Light.Primary} 22%, #0a1226)");
        // Passed with its quotes, unlike the stripped list used for the theme.
        Var("font", brand.FontFamily);
        sb.Append("color-scheme:").Append(dark ? "dark" : "light").Append(';');

        sb.Append('}');
        // La escala de texto se aplica sobre <html> en tiempo de ejecución.
        sb.Append("html{font-size:").Append(Math.Clamp(fontScalePercent, 80, 160).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("%;}");
        return sb.ToString();
    }

    /// <summary>Evita inyección de CSS: quita los caracteres que cerrarían la declaración o el bloque.</summary>
    private static string Sanitize(string value) =>
        new(value.Where(ch => ch is not (';' or '<' or '>' or '\\' or '{' or '}')).ToArray());
}
