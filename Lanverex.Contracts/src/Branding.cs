/*
 * Immutable brand description records built with init-only properties, holding names, asset file
 * names, support contacts, light and dark color palettes, font stack and legal texts. Nested
 * records hang off BrandDto.
 */
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Datos de presentacion del producto y de la empresa que lo opera.
/// </summary>
public sealed record BrandDto
{
    /// <summary>
    /// Id, ProductName and Manufacturer are required, so an object initializer that omits any of
    /// them fails to compile.
    /// </summary>
    public required string Id { get; init; }

    public required string ProductName { get; init; }

    public string ShortName { get; init; } = "";

    public string Tagline { get; init; } = "";

    public required string Manufacturer { get; init; }

    public string PoweredBy { get; init; } = "";

    public string TicketFooter { get; init; } = "";

    public string LogoFile { get; init; } = "logo.svg";

    public string IconFile { get; init; } = "icon.svg";

    public string FaviconFile { get; init; } = "favicon.svg";

    public bool LogoIsWide { get; init; }

    /// <summary>
    /// Support, Light and Dark each start as their own new instance, so nested reads work without
    /// setup.
    /// </summary>
    public BrandSupport Support { get; init; } = new();

    public BrandTheme Light { get; init; } = new();

    public BrandTheme Dark { get; init; } = new();

    public string FontFamily { get; init; } = "system-ui, -apple-system, 'Segoe UI', Roboto, sans-serif";

    /// <summary>
    /// Starts as an empty dictionary rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, string> LegalTexts { get; init; }
        = new Dictionary<string, string>();
}

/// <summary>
/// These properties have no defaults, so any that are left unset stay null.
/// </summary>
public sealed record BrandSupport
{
    public string Phone { get; init; }

    public string Email { get; init; }

    public string Website { get; init; }

    public string WhatsApp { get; init; }
}

public sealed record BrandTheme
{
    /// <summary>
    /// Dark uses these same defaults, so it matches Light unless overridden.
    /// </summary>
    public string Primary { get; init; } = "#2563eb";

    public string OnPrimary { get; init; } = "#ffffff";

    public string Accent { get; init; } = "#0d9488";

    public string Warning { get; init; } = "#b45309";

    public string Background { get; init; } = "#f4f5f7";

    public string Surface { get; init; } = "#ffffff";

    public string Text { get; init; } = "#172033";

    public string TextMuted { get; init; } = "#5f6672";

    public string Border { get; init; } = "#e1e4e8";

    public string Danger { get; init; } = "#b42318";

    public string Success { get; init; } = "#1e7b45";
}

/// <summary>
/// Positional record pairing a value with its display label.
/// </summary>
public sealed record ReportOption(string Value, string Label);
