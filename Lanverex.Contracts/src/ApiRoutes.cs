namespace Lanverex.Contracts;

/// <summary>
/// Rutas del contrato HTTP entre el servidor y las apps. Compartir estas constantes con los DTOs mantiene la
/// API «canónica»: un contrato, muchos consumidores.
///
/// <para><b>Versionado.</b> Todo lo que está al servicio de las apps vive bajo <see cref="Prefix"/>
/// (<c>/api/v1</c>). <see cref="Health"/> y <see cref="BrandAssets"/> quedan sin versión.</para>
/// </summary>
public static class ApiRoutes
{
    /// <summary>Versión vigente de la API. Toda ruta de aplicación cae bajo <see cref="Prefix"/>.</summary>
    public const int CurrentVersion = 1;

    /// <summary>Prefijo versionado de las rutas de cara a las apps.</summary>
    public const string Prefix = "api/v1";

    /// <summary>Metadatos de esta instancia del servidor.</summary>
    public const string Info = "api/v1/info";

    /// <summary>Datos de marca de esta instancia.</summary>
    public const string Brand = "api/v1/brand";

    /// <summary>Estado operativo del puesto para UX/supervisión.</summary>
    public const string Health = "health";

    /// <summary>
    /// Every path repeats the text of Prefix instead of building on it. Changing Prefix or
    /// CurrentVersion changes none of these strings, so each one must be edited too.
    /// </summary>
    public const string SetupStatus = "api/v1/setup";
    /// <summary>
    /// This holds the same string as SetupStatus, so the two share one path.
    /// </summary>
    public const string SetupComplete = "api/v1/setup";

    public const string LoginUsers = "api/v1/auth/users";
    public const string LoginPin = "api/v1/auth/pin";
    public const string LoginFingerprint = "api/v1/auth/fingerprint";
    public const string Logout = "api/v1/auth/logout";
    public const string RefreshSession = "api/v1/auth/refresh";
    public const string Supervisor = "api/v1/auth/supervisor";
    public const string Users = "api/v1/users";
    public const string Roles = "api/v1/roles";
    public const string Permissions = "api/v1/permissions";
    public const string Audit = "api/v1/audit";
    public const string Backup = "api/v1/backup";

    public const string BackupLocation = "api/v1/backup/location";
    public const string BackupFolders = "api/v1/backup/folders";
    public const string BackupFiles = "api/v1/backup/files";

    public const string Privacy = "api/v1/privacy";

    /// <summary>
    /// This is nested under the BackupFiles path, so the two strings must change together.
    /// </summary>
    public const string BackupFilesRestore = "api/v1/backup/files/restore";

    public const string Diagnostics = "api/v1/diagnostics";

    public const string License = "api/v1/license";
    public const string LicenseActivate = "api/v1/license/activate";
    public const string LicenseRequestCode = "api/v1/license/request-code";
    public const string LicenseToken = "api/v1/license/token";
    public const string LicenseSync = "api/v1/license/sync";
    /// <summary>Certificado offline de la licencia.</summary>
    public const string LicenseCertificate = "api/v1/license/certificate";

    public const string CloudBackups = "api/v1/cloud-backups";
    public const string CloudBackupStatus = "api/v1/cloud-backups/status";
    public const string CloudBackupUpload = "api/v1/cloud-backups/upload";
    public const string CloudBackupRecoveryKey = "api/v1/cloud-backups/recovery-key";

    public const string ServerUpdate = "api/v1/updates/server";
    public const string ServerUpdateCheck = "api/v1/updates/server/check";
    public const string ServerUpdateApply = "api/v1/updates/server/apply";

    public const string AppUpdate = "api/v1/updates/caja";
    public const string AppUpdateSetup = "api/v1/updates/caja/setup";
    public const string AppUpdateApk = "api/v1/updates/caja/apk";

    /// <summary>
    /// Like Health, this is unversioned and does not sit under Prefix, unlike Brand at
    /// api/v1/brand.
    /// </summary>
    public const string BrandAssets = "brand";
}
