namespace Lanverex.Application.Auth;

/// <summary>
/// Reglas de meseros: cajero LIMITADO que atiende mesas/órdenes (<see cref="Allowed"/>).
/// Funciones puras (sin I/O).
/// </summary>
public static class OrderTakerRules
{
    /// <summary>
    /// Overlay de <b>dispositivo</b>: permisos que un mesero puede usar en una caja de mesero.
    /// </summary>
    public static readonly IReadOnlySet<string> Allowed = new HashSet<string>(StringComparer.Ordinal)
    {
        "tables.operate",
        "tables.void-sent",
        "sales.courtesy",
        "tables.transfer",
    };

    /// <summary>
    /// Overlay de DISPOSITIVO: en una caja de mesero (<paramref name="orderTaker"/>=true) el usuario
    /// conserva <b>solo</b> los permisos de <see cref="Allowed"/>, sin importar lo que diga su rol.
    /// En cualquier otra caja (admin/cajero) devuelve los permisos intactos.
    /// </summary>
    public static IEnumerable<string> Effective(IEnumerable<string> permissions, bool orderTaker)
        => orderTaker ? permissions.Where(Allowed.Contains) : permissions;
}

/// <summary>
/// Acceso <b>remoto</b>: el propio rol del usuario sigue mandando, este overlay
/// sólo SUSTRAE, no agrega.
/// </summary>
public static class RemoteAccessRules
{
    /// <summary>Permisos "de caja" (área Caja del catálogo). Se calcula del catálogo
    /// (<see cref="Application.Admin.PermissionCatalog.Entries"/> <c>Area == "Caja"</c>): cada permiso
    /// de caja nuevo cae en este conjunto sin tocar nada más.</summary>
    private static readonly HashSet<string> PosPermissions = Application.Admin.PermissionCatalog.Entries
        .Where(e => e.Area == "Caja")
        .Select(e => e.Key)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>True si <paramref name="permission"/> es de caja (área Caja del catálogo).</summary>
    public static bool IsPos(string permission) => PosPermissions.Contains(permission);

    /// <summary>
    /// Permisos efectivos de un login <b>remoto</b>: si
    /// <paramref name="allowPos"/> es false, se quitan los de caja (<see cref="PosPermissions"/>)
    /// que el rol igual lleve. Si es true (o no es remoto) devuelve los permisos intactos.
    /// </summary>
    public static IEnumerable<string> Effective(IEnumerable<string> permissions, bool remote, bool allowPos)
        => remote && !allowPos
            ? permissions.Where(p => !IsPos(p))
            : permissions;
}
