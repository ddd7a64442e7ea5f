using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// MaxDiscountPercent defaults to 0 when omitted; SaveRoleRequest carries no IsSystem flag, so
/// callers cannot set it.
/// </summary>
public sealed record RoleDto(Guid Id, string Name, bool IsSystem, IReadOnlyList<string> Permissions,
    decimal MaxDiscountPercent = 0m);

public sealed record SaveRoleRequest(string Name, IReadOnlyList<string> Permissions, decimal MaxDiscountPercent = 0m);

/// Catálogo de un permiso (solo lectura): su clave, descripción y marca de sensible.
public sealed record PermissionDto(string Key, string Description, bool IsSensitive, string Area = "",
    string Group = "", string Help = "");
