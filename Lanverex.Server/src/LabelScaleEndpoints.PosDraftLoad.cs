/*
 * Exposes two POST routes on a POS draft identified by a GUID; both accept only the Admin or
 * Usuario roles and resolve the calling actor before delegating to a service. The load route turns
 * a LabelScaleService outcome into a ScaleTicketDto, while the action route hands the request body
 * to PosService and returns the resulting DraftDto.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Hardware;
using Lanverex.Domain.Retail;
using Lanverex.Domain.Security;
using Lanverex.Server.Auth;

namespace Lanverex.Server;

/// <summary>
/// Báscula de etiquetas: consulta el ticket de báscula de un borrador del POS
/// y lo carga en ese borrador.
/// </summary>
public static class LabelScaleEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/api/pos/drafts/{id:guid}/label-scale/load",
            async (Guid id, ClaimsPrincipal u, ActorResolver a,
                   LabelScaleService s, CancellationToken ct) =>
            {
                var actor = await a.ResolveAsync(ct);
                var outcome = await s.LoadAsync(u, actor, id, new AclUser(), ct);
                // A missing ticket gives id 0, and a missing line gives a null description and
                // unit code GRM; Updated is also true whenever no line came back, so Updated false
                // with Line null still reports true.
                return new ScaleTicketDto(
                    outcome.Ticket?.Id ?? 0, outcome.TotalWeightKg, 0m,
                    Description: outcome.Line?.Name,
                    Labels: outcome.LabelsTotal,
                    UnitCode: outcome.Line?.UnitCode ?? "GRM",
                    Updated: outcome.Updated|| outcome.Line is null);
            })
            .RequireAuthorization(p => p.RequireRole(AppRoles.Admin, AppRoles.Usuario))
            .Produces<ScaleTicketDto>(200);

        app.MapPost("/api/pos/drafts/{id:guid}/label-scale/action",
            async (Guid id, LoadScaleTicketRequest r, ClaimsPrincipal u,
                   ActorResolver a, PosService s, CancellationToken ct) =>
            {
                var actor = await a.ResolveAsync(ct);
                return await s.LoadScaleTicketAsync(u, actor, id, r, ct);
            })
            .RequireAuthorization(p => p.RequireRole(AppRoles.Admin, AppRoles.Usuario))
            .Produces<DraftDto>(200);

    }
}
