namespace Lanverex.Application.Retail;

/// <summary>
/// Renders a withholding voucher.
/// </summary>
public interface IWithholdingVoucherRenderer
{
	/// <summary>
	/// Renders one voucher print and returns the file's bytes.
	/// </summary>
	byte[] Render( WithholdingVoucherPrint voucher );
}
