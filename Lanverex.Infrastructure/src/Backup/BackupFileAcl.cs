using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace Lanverex.Infrastructure.Backup;

/// <summary>
/// Deja el archivo de respaldo legible solo para el servicio y los administradores del equipo.
/// Un fallo se anota y no tumba el respaldo.
/// </summary>
public static class BackupFileAcl
{
    public static void Restrict(string file, ILogger logger)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                RestrictWindows(file);
            }
            else
            {
                File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            logger.LogWarning("No se pudieron restringir los permisos de {File}: {Error}", file, ex.Message);
        }
    }

    [SupportedOSPlatform("windows")]
    private static void RestrictWindows(string file)
    {
        var security = new FileSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl, AccessControlType.Allow));
        }
        new FileInfo(file).SetAccessControl(security);
    }
}
