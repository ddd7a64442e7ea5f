/*
 * Describes a printable document as a title, an ordered list of formatted lines and a drawer-open
 * flag.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Every field but Kind has a default, so a line needs only its kind.
/// </summary>
public sealed record PrintLine(
    PrintLineKind Kind,
    string? Text = null,
    PrintAlign Align = PrintAlign.Left,
    bool Bold = false,
    bool DoubleSize = false,
    string? Right = null,
    RasterImage? Image = null,
    bool Separator = false,
    bool Substitution = false);

public sealed record PrintDocumentDto(
    string Title,
    IReadOnlyList<PrintLine> Lines,
    bool OpenDrawer = false);
