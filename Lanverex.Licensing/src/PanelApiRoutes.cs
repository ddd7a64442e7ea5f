/*
 * Endpoint paths of the panel, relative and without a leading slash, plus the names of the custom
 * headers for its requests, all kept as string constants.
 */
namespace Lanverex.Licensing;

/// <summary>Vías de los endpoints del panel y cabeceras de las peticiones.</summary>
public static class PanelApiRoutes
{
    public const string Demo = "api/v1/demo";
    public const string Activate = "api/v1/activate";
    public const string Sync = "api/v1/sync";
    public const string Brand = "api/v1/brand";
    public const string CompanyLogo = "api/v1/company-logo";
    public const string Backups = "api/v1/backups";
    public const string BackupKey = "api/v1/backups/key";
    /// <summary>
    /// Unlike the versioned routes above, this path has no api/v1 prefix.
    /// </summary>
    public const string Updates = "updates";
    public const string Token = "api/v1/auth/token";
    public const string Refresh = "api/v1/auth/refresh";
    public const string OwnerAccount = "api/v1/owner/account";
    public const string OwnerDashboard = "api/v1/owner/dashboard";
    /// <summary>Vía del panel del dueño.</summary>
    public const string OwnerPanel = "dueno";
    /// <summary>
    /// Const values are compiled into every assembly that references them, so changing a header
    /// name means rebuilding those assemblies too.
    /// </summary>
    public const string InstallationHeader = "X-Lanverex-Installation";
    public const string FingerprintHeader = "X-Lanverex-Fingerprint";
    public const string LicenseHeader = "X-Lanverex-License";
    public const string RestoreCodeHeader = "X-Lanverex-Restore-Code";
}
