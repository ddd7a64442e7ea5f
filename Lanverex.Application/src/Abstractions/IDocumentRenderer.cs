using Lanverex.Contracts;

namespace Lanverex.Application.Abstractions;

/// <summary>
/// Turns a <see cref="PrintDocumentDto"/> into a PDF sized for a receipt.
/// </summary>
public interface IDocumentRenderer
{
    /// <summary>
    /// charsPerLine is the receipt width in characters, not in millimetres.
    /// </summary>
    byte[] RenderPdf( PrintDocumentDto document, int charsPerLine );
}
