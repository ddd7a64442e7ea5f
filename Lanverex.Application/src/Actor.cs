namespace Lanverex.Application;

/// <summary>
/// Who is acting on a request: the signed-in user with the permissions in force for this
/// session (the role's, trimmed by remote access and by an order-taker terminal), the terminal
/// the session was opened at and the role's discount ceiling.
/// </summary>
public sealed record Actor(
    Guid UserId,
    string DisplayName,
    IReadOnlySet<string> Permissions,
    string? Terminal,
    decimal MaxDiscountPercent,
    Guid? TerminalId = null,
    bool OrderTaker = false)
{
    public bool Has(string permission) => Permissions.Contains(permission);

    /// <summary>Refuses the action unless the actor holds the permission.</summary>
    public void Require(string permission)
    {
        if (!Has(permission))
            throw AppException.Forbidden("auth.permission_required",
                $"No tiene permiso para esta acción ({Admin.PermissionCatalog.Describe(permission)}).");
    }
}
