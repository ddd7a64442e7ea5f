/*
 * Registers the admin panel's HTTP routes under /admin for the branch hub token, users, roles,
 * permissions and the audit log. Each handler first resolves the actor from the request's
 * ClaimsPrincipal through ActorResolver and then calls RequireAdmin before doing any work. Reads
 * and writes are then delegated to UserService or AdminService, and their DTOs are returned as the
 * response. The hub token route also checks the terminal role and the license before it asks the
 * registrar for a local hub token.
 */
using System.Net;
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application.Admin;
using Lanverex.Application.Service;
using Lanverex.Contracts;
using Lanverex.Hardware;
using Npgsql;

namespace Lanverex.Server.Api;

/// <summary>
/// Endpoints del panel de administración: usuarios, roles, auditoría.
/// Toda operación (excepto acceso remoto, Sub-proyecto C) exige sesión del
/// panel cuya cuenta tiene el rol <c>administrador</c>. El actor y la IP
/// se toman de la sesión/peticion, no del cuerpo (Spec 2).
/// </summary>
public static class AdminEndpoints
{
    public static IEndpointRouteBuilder MapAdminEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // Every route below inherits the /admin prefix and the Admin tag from this group, so a
        // path such as "/users" is served at /admin/users.
        var grp = endpoints.MapGroup("/admin").WithTags("Admin");

        // ---------- Token de concentrador de la sucursal (LicenseMaster) ----------
        grp.MapGet("/hub-token", async Task<Results<Ok<object>, ForbidHttpResult, ProblemHttpResult>>
            (System.Security.Claims.ClaimsPrincipal user, Lanverex.Server.Auth.ActorResolver actors,
             TerminalIdentity terminal, LanverexLicense license, ILanverexHubRegistrar registrar, CancellationToken ct) =>
        {
            // The actor must be resolved first, because RequireAdmin takes no arguments and works
            // on what ResolveAsync produced for this request.
            await actors.ResolveAsync(user, ct);
            actors.RequireAdmin();
            // Only a terminal whose role is "master" hands out the hub token, matched without
            // regard to case ("Master" passes too); any other role gets 403 Forbid.
            if (!terminal.Role.Equals("master", StringComparison.OrdinalIgnoreCase))
                return TypedResults.Forbid();
            // EnsureLocalAsync needs both tenant and branch, so a license missing either one
            // yields a 500 problem titled "Licencia".
            if (license.Tenant is null || license.Branch is null)
                return TypedResults.Problem("Licencia", statusCode: (int)HttpStatusCode.InternalServerError);
            // The null-conditional access turns a null registration result into a null token, so
            // both cases reach the "Hub" 500 problem on the next line.
            var tok = (await registrar.EnsureLocalAsync(license.Tenant, license.Branch, ct))?.Token;
            if (tok is null) return TypedResults.Problem("Hub", statusCode: (int)HttpStatusCode.InternalServerError);
            // The anonymous type is cast to object so that the result matches the declared
            // Ok<object> member of the Results union.
            return TypedResults.Ok((object)new { token = tok });
        });

        // ---------- Usuarios ----------
        grp.MapGet("/users", async Task<Results<Ok<IReadOnlyList<UserDto>>, ForbidHttpResult, ProblemHttpResult>>
            (System.Security.Claims.ClaimsPrincipal user, Lanverex.Server.Auth.ActorResolver actors, UserService users, CancellationToken ct) =>
        {
            await actors.ResolveAsync(user, ct);
            actors.RequireAdmin();
            return TypedResults.Ok(await users.ListAsync(ct));
        });

        grp.MapGet("/users/{id}", async Task<Results<Ok<UserDto>, ForbidHttpResult, ProblemHttpResult>>
            (Guid id, System.Security.Claims.ClaimsPrincipal user, Lanverex.Server.Auth.ActorResolver actors, UserService users, CancellationToken ct) =>
        {
            await actors.ResolveAsync(user, ct);
            actors.RequireAdmin();
            return TypedResults.Ok(await users.GetAsync(id, ct));
        });

        // The create and update handlers return the DTO directly rather than a Results union, so
        // their success response is whatever AdminService returns.
        grp.MapPost("/users", async Task<UserDto>
            (CreateUserRequest request, System.Security.Claims.ClaimsPrincipal user, Lanverex.Server.Auth.ActorResolver actors, AdminService admin, CancellationToken ct) =>
        {
            await actors.ResolveAsync(user, ct);
            actors.RequireAdmin();
            return await admin.CreateUserAsync(request, ct);
        });

        grp.MapPut("/users/{id}", async Task<UserDto>
            (Guid id, UpdateUserRequest request, System.Security.Claims.ClaimsPrincipal user, Lanverex.Server.Auth.ActorResolver actors, AdminService admin, CancellationToken ct) =>
        {
            await actors.ResolveAsync(user, ct);
            actors.RequireAdmin();
            return await admin.UpdateUserAsync(id, request, ct);
        });

        // ---------- Roles ----------
        grp.MapGet("/roles", async Task<IReadOnlyList<RoleDto>>
            (System.Security.Claims.ClaimsPrincipal user, Lanverex.Server.Auth.ActorResolver actors, AdminService admin, CancellationToken ct) =>
        {
            await actors.ResolveAsync(user, ct);
            actors.RequireAdmin();
            return await admin.ListRolesAsync(ct);
        });

        // This handler takes neither the ClaimsPrincipal nor ActorResolver and runs synchronously,
        // so it makes no ResolveAsync or RequireAdmin call.
        grp.MapGet("/permissions", IReadOnlyList<PermissionDto>
            (AdminService admin) => admin.ListPermissions());

        grp.MapPost("/roles", async Task<RoleDto>
            (SaveRoleRequest request, System.Security.Claims.ClaimsPrincipal user, Lanverex.Server.Auth.ActorResolver actors, AdminService admin, CancellationToken ct) =>
        {
            await actors.ResolveAsync(user, ct);
            actors.RequireAdmin();
            return await admin.CreateRoleAsync(request, ct);
        });

        grp.MapPut("/roles/{id}", async Task<RoleDto>
            (Guid id, SaveRoleRequest request, System.Security.Claims.ClaimsPrincipal user, Lanverex.Server.Auth.ActorResolver actors, AdminService admin, CancellationToken ct) =>
        {
            await actors.ResolveAsync(user, ct);
            actors.RequireAdmin();
            return await admin.UpdateRoleAsync(id, request, ct);
        });

        // ---------- Auditoría ----------
        grp.MapGet("/audit", async Task<IReadOnlyList<AuditEntryDto>>
            (int? page, System.Security.Claims.ClaimsPrincipal user, Lanverex.Server.Auth.ActorResolver actors, AdminService admin, CancellationToken ct) =>
        {
            await actors.ResolveAsync(user, ct);
            actors.RequireAdmin();
            // A missing page query value falls back to page 1, and the page size is fixed at 25,
            // so "/admin/audit" and "/admin/audit?page=1" return the same first 25 entries.
            return await admin.ListAuditAsync(page ?? 1, 25, ct);
        });

        // The same builder is returned so that callers can chain more Map calls after this one.
        return endpoints;
     }
}
