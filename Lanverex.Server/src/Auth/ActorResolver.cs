/*
 * Turns the signed-in principal into an Actor for the request. It reads the user id from the "sub"
 * claim, reloads the user and role, drops keys of switched-off modules, refuses remote sessions
 * that lost remote access, and narrows the remaining keys by the remote rules and then the
 * order-taker rules. The result is kept in _resolved, so later calls on the same instance skip the
 * database.
 */
using System.Security.Claims;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Admin;
using Lanverex.Application.Auth;

namespace Lanverex.Server.Auth;

/// <summary>
/// Per-request resolver that loads the user from the database, so a password change, deactivation
/// or role edit takes effect on the very next request rather than waiting for the token to expire.
/// </summary>
public sealed class ActorResolver
{
    private readonly IUserRepository users;
    private readonly IRequestOrigin origin;
    private readonly IRemoteAccessSettings remoteAccess;
    private readonly IModuleGate modules;
    private readonly ITerminalGate terminals;
    private Actor? _resolved;

    public ActorResolver(IUserRepository users, IRequestOrigin origin, IRemoteAccessSettings remoteAccess, IModuleGate modules, ITerminalGate terminals)
    {
        this.users = users;
        this.origin = origin;
        this.remoteAccess = remoteAccess;
        this.modules = modules;
        this.terminals = terminals;
    }

    public async Task<Actor> ResolveAsync(ClaimsPrincipal principal, CancellationToken ct)
    {
        // The ??= assigns only after LoadAsync completes, so if it throws, _resolved stays null
        // and the next call loads again.
        return _resolved ??= await LoadAsync(principal, ct);
    }

    private async Task<Actor> LoadAsync(ClaimsPrincipal principal, CancellationToken ct)
    {
        if (!Guid.TryParse(principal.FindFirstValue("sub"), out var userId))
        {
            throw AppException.Unauthorized("auth.required", "Debe iniciar sesión.");
        }

        var user = await users.GetAsync(userId, ct);
        if (user is null || !user.IsActive || user.Role is null)
        {
            throw AppException.Unauthorized("auth.revoked", "La sesión ya no es válida. Ingrese de nuevo.");
        }

        Guid? terminalId = Guid.TryParse(principal.FindFirstValue(JwtTokenService.TerminalIdClaim), out var identifier) ? identifier : null;
        var permissions = user.Role.Permissions
            .Select(p => p.Permission)
            .Where(p => PermissionCatalog.ModuleOf(p) is not { } module || modules.IsEnabled(module))
            .ToList();

        // If remote access is switched off, or this user no longer holds remote.access, every
        // remote request is refused from now on.
        var remote = origin.IsRemote || JwtTokenService.IsRemoteSession(principal);
        if (remote && (!remoteAccess.Enabled || !permissions.Contains("remote.access")))
        {
            throw AppException.Unauthorized("remote.revoked", "Ya no tiene acceso desde Internet. Pida ayuda a un administrador.");
        }

        var isOrderTaker = false;
        if (terminalId is { } orderTerminal)
        {
            isOrderTaker = await terminals.IsOrderTakerAsync(orderTerminal, ct);
        }

        // Remote narrowing runs first and order-taker narrowing works on its result. Without a tid
        // claim, isOrderTaker stays false.
        var effective = RemoteAccessRules.Effective(permissions, remote, remoteAccess.AllowPos);

        return new Actor(
            user.Id,
            user.DisplayName,
            OrderTakerRules.Effective(effective, isOrderTaker).ToHashSet(),
            principal.FindFirstValue(JwtTokenService.TerminalClaim),
            user.Role.MaxDiscountPercent,
            terminalId,
            isOrderTaker);
    }
}
