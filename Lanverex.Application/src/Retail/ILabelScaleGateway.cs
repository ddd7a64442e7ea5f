using Lanverex.Domain.Scales;

namespace Lanverex.Application.Retail;

/// <summary>
/// The application's way to send labels to a label-printing scale.
/// </summary>
public interface ILabelScaleGateway
{
	/// <summary>
	/// Sends <paramref name="items"/> to the scale as one job.
	/// </summary>
	Task<LabelScaleSendOutcome> SendAsync(
	LabelScale scale,
	IReadOnlyList<LabelScaleItem> items,
	LabelScaleSendOptions options,
	CancellationToken ct );

	/// <summary>
	/// Reads the scale's configuration and reports it.
	/// </summary>
	Task<(bool Read, string? Report)> ProbeAsync( LabelScale scale, CancellationToken ct );

	/// <summary>
	/// Describes the label settings given by the prefix, PLU digit count and value kind.
	/// </summary>
	(bool Written, string Report) DescribeLabels( int prefix, int pluDigits, bool valueIsPrice );

	/// <summary>The last known status of this scale.</summary>
	LabelScaleLiveStatus StatusOf( Guid scaleId );

	/// <summary>
	/// Signals that the scale configuration changed.
	/// </summary>
	void ConfigurationChanged();

	/// <summary>
	/// Requests a synchronisation with the scales.
	/// </summary>
	void RequestSync();
}
