/*
 * Adds one group-relative GET that returns every workstation-to-line association from
 * WorkstationLineAdminService. It has no filtering, paging or exception mapping, and the group
 * supplies the URL prefix.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application.Admin;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Inventario global de asociaciones estación ↔ línea del POS, leído por el panel
/// interno de lanverex-origin. No depende del modo de licencia porque la administración de líneas es
/// local al despliegue.
/// </summary>
public static class WorkstationLineEndpoints
{
    public static RouteGroupBuilder MapWorkstationLineEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/workstation-lines", ListAsync);
        return group;
    }

    private static async Task<IResult> ListAsync(
        WorkstationLineAdminService workstationLines,
        CancellationToken ct)
        => TypedResults.Ok(await workstationLines.ListAllAsync(ct));
}
