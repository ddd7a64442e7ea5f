namespace Lanverex.Application.Retail;

/// <summary>
/// Renders a retention certificate.
/// </summary>
public interface IRetentionCertificateRenderer
{
	/// <summary>
	/// Renders one certificate and returns the file's bytes.
	/// </summary>
	byte[] Render( RetentionCertificateData certificate );
}
