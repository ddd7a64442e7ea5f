/*
 * Users and roles as data; roles hold permission names as strings, users hold role and branch ids.
 */
namespace Lanverex.Contracts;

public sealed record UserDto(Guid Id, string Name, IReadOnlyList<Guid> RoleIds, IReadOnlyList<Guid> BranchIds, bool IsActive, UserLoginMethod LoginMethod, bool HasFingerprint, string? PinHint);

public sealed record RoleDto(Guid Id, string Name, string? Description, IReadOnlyList<string> Permissions, bool IsActive);

public sealed record SaveRoleRequest(string Name, string? Description, IReadOnlyList<string> Permissions, bool IsActive, bool ReplaceByName);
