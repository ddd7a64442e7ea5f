namespace Lanverex.Application.Abstractions;

/// <summary>
/// One captured finger held ready to check against many.
/// </summary>
public interface IFingerprintProbe
{
	/// <summary>The similarity of a stored finger to the probe, in the scale <see cref="IFingerprintMatcher.Threshold"/> is given in.</summary>
	double Score( byte[] candidate );
}
