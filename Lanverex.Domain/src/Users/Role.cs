using Lanverex.Domain.Common;

namespace Lanverex.Domain.Users;

/// <summary>Rol de los usuarios: un nombre, sus permisos y el tope de descuento que puede dar.</summary>
public class Role : Entity
{
    private readonly List<RolePermission> _permissions = new();

    private Role()
    {
        Name = string.Empty;
    }

    public Role(string name, bool isSystem, IEnumerable<string> permissions)
    {
        Name = string.Empty;
        Rename(name);
        IsSystem = isSystem;
        SetPermissions(permissions);
    }

    public string Name { get; private set; }

    /// <summary>Rol de fábrica: no se renombra ni se elimina.</summary>
    public bool IsSystem { get; private set; }

    /// <summary>Descuento máximo que puede dar quien tiene el rol (0–100 %).</summary>
    public decimal MaxDiscountPercent { get; private set; }

    public IReadOnlyCollection<RolePermission> Permissions => _permissions;

    public bool Has(string permission) => _permissions.Any(p => p.Permission == permission);

    public void Rename(string name) =>
        Name = Fields.Required(name, "el nombre del rol", 60, "role.name_required");

    /// <summary>Reemplaza los permisos; los repetidos y los vacíos se descartan.</summary>
    public void SetPermissions(IEnumerable<string> permissions)
    {
        var wanted = permissions.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim())
            .ToHashSet(StringComparer.Ordinal);
        _permissions.RemoveAll(p => !wanted.Contains(p.Permission));
        foreach (var p in wanted.Where(p => !Has(p)))
            _permissions.Add(new RolePermission(Id, p));
    }

    public void SetMaxDiscount(decimal percent) =>
        MaxDiscountPercent = Fields.Percent(percent, "el descuento máximo");
}

/// <summary>Un permiso de un rol (clave: rol y permiso).</summary>
public class RolePermission
{
    private RolePermission() => Permission = string.Empty;

    public RolePermission(Guid roleId, string permission)
    {
        RoleId = roleId;
        Permission = permission;
    }

    public Guid RoleId { get; private set; }
    public string Permission { get; private set; }
}
