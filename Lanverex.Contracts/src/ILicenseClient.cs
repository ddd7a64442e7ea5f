/*
 * Declares the license contract: reading status, activating with a key, getting a request code,
 * loading a token, syncing and downloading the certificate.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>Licencia del local: estado, activación, código de solicitud, carga de token y certificado.</summary>
public interface ILicenseClient
{
    Task<LicenseStatusDto> GetLicenseAsync(CancellationToken ct = default);

    Task<LicenseStatusDto> ActivateLicenseAsync(string licenseKey, CancellationToken ct = default);

    /// <summary>
    /// Takes the same license key string as ActivateLicenseAsync but returns a request code instead
    /// of a status.
    /// </summary>
    Task<LicenseRequestCodeDto> GetLicenseRequestCodeAsync(string licenseKey, CancellationToken ct = default);

    /// <summary>
    /// Loading a token returns the resulting LicenseStatusDto, like activation and sync do.
    /// </summary>
    Task<LicenseStatusDto> LoadLicenseTokenAsync(string token, CancellationToken ct = default);

    Task<LicenseStatusDto> SyncLicenseAsync(CancellationToken ct = default);

    /// <summary>
    /// The certificate comes back as raw bytes.
    /// </summary>
    Task<byte[]> GetLicenseCertificateAsync(CancellationToken ct = default);
}
