/*
 * Renders a print document as plain text at a given character width, reusing the EscPos wrapping
 * and column helpers. Bold and double size are ignored. Barcodes, QR codes and images become
 * centred placeholders.
 */
using System.Text;
using Lanverex.Contracts;

namespace Lanverex.Hardware;

/// <summary>Plain-text rendering of a document at a given character width. Used for the visual preview and
/// for the kitchen printers' simulation output.</summary>
public static class TextPreview
{
    public static string Render(PrintDocumentDto doc, int width)
    {
        var sb = new StringBuilder();
        foreach (var line in doc.Lines)
        {
            switch (line.Kind)
            {
                case PrintLineKind.Text:
                    foreach (var w in EscPos.Wrap(line.Text ?? "", width))
                        sb.AppendLine(Align(w, line.Align, width));
                    break;
                case PrintLineKind.Columns:
                    sb.AppendLine(EscPos.Columns(line.Text ?? "", line.Right, width));
                    break;
                case PrintLineKind.Separator:
                    sb.AppendLine(new string('-', width));
                    break;
                case PrintLineKind.Feed:
                    sb.AppendLine();
                    break;
                case PrintLineKind.Barcode:
                    sb.AppendLine(Align("||| " + line.Text + " |||", PrintAlign.Center, width));
                    break;
                case PrintLineKind.QrCode:
                    sb.AppendLine(Align("[QR]", PrintAlign.Center, width));
                    break;
                case PrintLineKind.Image:
                    sb.AppendLine(Align("[Diseño impreso como imagen]", PrintAlign.Center, width));
                    break;
                case PrintLineKind.Cut:
                    // The cut mark is one scissors glyph plus width-1 dots, so it spans the same
                    // width as a separator.
                    sb.AppendLine(new string('✂', 1) + new string('·', width - 1));
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Centring pads left to half of width plus length: "[QR]" at 32 columns pads to (32+4)/2 = 18,
    /// giving 14 leading spaces, then pads right to 32. Text at or over the width comes back
    /// unchanged, and left-aligned text is never padded.
    /// </summary>
    private static string Align(string s, PrintAlign align, int width) => align switch
    {
        PrintAlign.Center => s.PadLeft((width + s.Length) / 2).PadRight(width),
        PrintAlign.Right => s.PadLeft(width),
        _ => s,
    };
}
