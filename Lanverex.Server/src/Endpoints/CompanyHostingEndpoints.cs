using Microsoft.AspNetCore.Routing;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints de ciclo de vida de empresas alojadas: listado del panel del operador, alta, edición y cambios
/// de estado. Reservados a la política <c>CompaniesWrite</c>.
/// </summary>
public static class CompanyHostingEndpoints
{
    /// <summary>Registra los endpoints de gestión de empresas bajo <c>/api/companies</c>.</summary>
    public static IEndpointRouteBuilder MapCompanyHostingEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // Every route below inherits both the /api/companies prefix and the CompaniesWrite policy,
        // including the read-only GETs. An endpoint needing a looser policy has to be mapped
        // outside this group. The empty pattern "" maps to /api/companies itself.
        var group = endpoints.MapGroup("/api/companies").RequireAuthorization("CompaniesWrite");

        // Entradas resumidas de las empresas alojadas.
        group.MapGet("/entries", (Companies.CompanyService s) => s.ListEntries());

        // Listado del panel del operador.
        group.MapGet("", async (
                System.Security.Claims.ClaimsPrincipal u,
                ActorResolver a,
                Companies.CompanyService s,
                CancellationToken ct) =>
            await s.ListAsync(a.Resolve(u), ct));

        // Alta de empresa.
        group.MapPost("", async (
                CreateCompanyRequest r,
                System.Security.Claims.ClaimsPrincipal u,
                ActorResolver a,
                Companies.CompanyService s,
                CancellationToken ct) =>
            await s.CreateAsync(r, a.Resolve(u), ct));

        // Edición de la empresa.
        group.MapPut("/{code}", async (
                string code,
                UpdateCompanyRequest r,
                System.Security.Claims.ClaimsPrincipal u,
                ActorResolver a,
                Companies.CompanyService s,
                CancellationToken ct) =>
                await s.UpdateAsync(code, r, a.Resolve(u), ct))
            .WithName("UpdateCompany");

        // Suspensión de la empresa.
        group.MapPost("/{code}/suspend", async (
                string code,
                System.Security.Claims.ClaimsPrincipal u,
                ActorResolver a,
                Companies.CompanyService s,
                CancellationToken ct) =>
            await s.SuspendAsync(code, a.Resolve(u), ct));

        // Reactivación de la empresa.
        group.MapPost("/{code}/reactivate", async (
                string code,
                System.Security.Claims.ClaimsPrincipal u,
                ActorResolver a,
                Companies.CompanyService s,
                CancellationToken ct) =>
            await s.ReactivateAsync(code, a.Resolve(u), ct));

        // This returns the outer builder, not the group, so anything the caller chains onto the
        // result gets neither the /api/companies prefix nor the CompaniesWrite policy.
        return endpoints;
    }
}
