using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace Lanverex.Server.Installation;

/// <summary>
/// Permisos de la carpeta de datos. Windows la crea heredando los de
/// ProgramData, lo que deja la base de datos y los respaldos legibles por
/// cualquier usuario de la máquina.
/// </summary>
public static class DataDirectoryAcl
{
    /// <summary>El único archivo de la carpeta de datos que los usuarios de
    /// la máquina pueden leer.</summary>
    public const string ClientConfigFile = "client.json";

    /// <summary>Deja la carpeta con la herencia de permisos bloqueada: solo
    /// el sistema y los administradores tienen control total.</summary>
    public static bool Restrict(string directory, ILogger? logger = null)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try {
            var full = Path.GetFullPath(directory);
            // Si el destino es la raíz de un disco (llenaron el campo con
            // "C:\" o "D:" a mano), bloquear la herencia ahí cerraría el
            // acceso a todo el disco.
            if (string.Equals(Path.GetPathRoot(full)?.TrimEnd('\\'), full.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) {
                logger?.LogWarning("La carpeta de datos {Dir} es la raíz de un disco: no se restringen sus permisos.", full);
                return false;
            }
            RestrictWindows(full);
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or SystemException) {
            logger?.LogWarning("No se pudieron restringir los permisos de la carpeta de datos {Dir}: {Error}", directory, ex.Message);
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static void RestrictWindows(string directory)
    {
        var info = new DirectoryInfo(directory);
        info.Create();
        // The rules are built from scratch, so earlier explicit rules on the folder are replaced,
        // not merged.
        var acl = new DirectorySecurity();
        // Protection without preserving inheritance drops every entry inherited from the parent.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // These flags carry the two rules down to every subfolder and file.
        var everyone = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid }) {
            acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, everyone, PropagationFlags.None, AccessControlType.Allow));
        }
        info.SetAccessControl(acl);

        ReopenProgramFolders(directory);

        // client.json a los usuarios de la máquina: lectura y nada más.
        var clientConfig = new FileInfo(Path.Combine(directory, ClientConfigFile));
        // Without the file, no read rule is added. A client.json created later inherits only
        // System and Administrators until this runs again.
        if (!clientConfig.Exists) return;
        var file = clientConfig.GetAccessControl();
        // This is added to the file's existing ACL, so the inherited System and Administrators
        // entries stay.
        file.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.Read, AccessControlType.Allow));
        clientConfig.SetAccessControl(file);
    }

    /// <summary>Si la carpeta de la app cuelga de <paramref name="directory"/>,
    /// el bloqueo deja fuera al servicio y a la caja; por eso se les deja
    /// leer y ejecutar su propia carpeta.</summary>
    [SupportedOSPlatform("windows")]
    private static void ReopenProgramFolders(string directory)
    {
        // Without the trim, a trailing backslash would make GetDirectoryName return the app folder
        // itself instead of its parent.
        var app = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\');
        if (!IsInside(app, directory)) return;
        // El propio servicio, que corre como Servicio de red.
        Grant(app, WellKnownSidType.NetworkServiceSid);
        // Y la caja, instalada en la carpeta hermana "caja".
        var parent = Path.GetDirectoryName(app);
        var caja = parent == null ? null : Path.Combine(parent, "caja");
        // The register folder is opened only if it exists and is itself under the locked folder.
        if (caja != null && Directory.Exists(caja) && IsInside(caja, directory)) {
            Grant(caja, WellKnownSidType.BuiltinUsersSid);
        }
    }

    /// <summary>Concede a <paramref name="who"/> lectura y ejecución de la
    /// carpeta y de lo que cuelga dentro, como regla explícita y hereditaria.</summary>
    [SupportedOSPlatform("windows")]
    private static void Grant(string folder, WellKnownSidType who)
    {
        var info = new DirectoryInfo(folder);
        var acl = info.GetAccessControl();
        acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(who, null), FileSystemRights.ReadAndExecute,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        info.SetAccessControl(acl);
    }

    /// <summary>¿<paramref name="folder"/> es la misma carpeta o está debajo?</summary>
    public static bool IsInside(string folder, string parent)
    {
        // Appending a backslash keeps a prefix sibling from matching: "D:\Data2" is not inside
        // "D:\Data", while the same folder still matches itself.
        var child = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        var ancestor = Path.GetFullPath(parent).TrimEnd('\\') + "\\";
        return child.StartsWith(ancestor, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>SIDs con permiso en la carpeta, ordenados. SID y no
    /// nombre: el del administrador se llama distinto según idioma.</summary>
    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<string> ExplicitSids(string directory) =>
        new DirectoryInfo(directory).GetAccessControl()
            .GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()
            .Select(r => r.IdentityReference.Value).Distinct().Order().ToList();
}
