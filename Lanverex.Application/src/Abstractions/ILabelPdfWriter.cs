using Lanverex.Contracts;

namespace Lanverex.Application.Abstractions;

/// <summary>
/// Builds PDFs of item labels and shelf tags.
/// </summary>
public interface ILabelPdfWriter
{
	/// <summary>Item labels at the requested stock size.</summary>
	byte[] Labels( IReadOnlyList<LabelPdfItem> items, int widthMm, int heightMm );

	/// <summary>Shelf tags, with prices formatted by <paramref name="money"/>.</summary>
	byte[] ShelfTags( IReadOnlyList<ShelfTagDto> tags, Func<decimal, string> money );
}
