namespace Lanverex.Application.Abstractions;

/// <summary>
/// Verifies a person by one of their fingers: extracts a template from a capture and compares stored templates.
/// </summary>
public interface IFingerprintMatcher
{
	/// <summary>The score a candidate must reach to count as a match.</summary>
	double Threshold { get; }

	/// <summary>A template from one capture.</summary>
	byte[] Extract( int width, int height, byte[] pixels, int dpi );

	/// <summary>A comparison built once around a probe template, so checking several fingers does not build it several times.</summary>
	IFingerprintProbe Probe( byte[] template );
}
