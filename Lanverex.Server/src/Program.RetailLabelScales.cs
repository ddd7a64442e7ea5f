/*
 * Maps four authorized label-scale endpoints that pass straight through to LabelScaleService:
 * listing profiles, saving a profile, testing a connection and downloading products to a scale.
 * The write and action endpoints first turn the request's claims into an actor through
 * ActorResolver and hand it to the service together with the input. Each handler returns the
 * service result unchanged, so any status other than 200 comes from the service or the framework.
 */
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server;

public static partial class Program
{
    static void MapRetailLabelScalesEndpoints(WebApplication app)
    {
        app.MapGet("/api/v2/retail/label-scales", async (
            LabelScaleService s,
            CancellationToken ct) =>
        {
            // Listing needs no actor, and the rows are serialized exactly as the service returns
            // them.
            var rows = await s.ListAsync(ct);
            return rows;
        })
        .WithName("RetailListLabelScales")
        .WithSummary("Lista balanzas etiquetadoras registradas")
        .Produces<IReadOnlyList<LabelScaleDto>>(StatusCodes.Status200OK)
        .RequireAuthorization();

        app.MapPost("/api/v2/retail/label-scales", async (
            [FromBody] SaveLabelScaleRequest r,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            LabelScaleService s,
            CancellationToken ct) =>
        {
            var actor = await a.FromClaimsAsync(u, ct);
            // One call serves both create and update, so the service decides which applies from
            // the request.
            var dto = await s.SaveAsync(r, actor, ct);
            return dto;
        })
        .WithName("RetailSaveLabelScale")
        .WithSummary("Crea/actualiza perfil de balanza etiquetadora")
        .Produces<LabelScaleDto>(StatusCodes.Status200OK)
        .Produces(StatusCodes.Status400BadRequest)
        .Produces(StatusCodes.Status404NotFound)
        .RequireAuthorization();

        // This endpoint takes the same SaveLabelScaleRequest body shape as saving, and it also
        // passes the resolved actor.
        app.MapPost("/api/v2/retail/label-scales/test", async (
            [FromBody] SaveLabelScaleRequest r,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            LabelScaleService s,
            CancellationToken ct) =>
        {
            var actor = await a.FromClaimsAsync(u, ct);
            var result = await s.TestConnectionAsync(r, actor, ct);
            return result;
        })
        .WithName("RetailTestLabelScale")
        .WithSummary("Prueba conexión a una balanza etiquetadora (vía bridge del terminal)")
        .Produces<LabelScaleActionResult>(StatusCodes.Status200OK)
        .RequireAuthorization();

        // The guid route constraint keeps non-GUID segments from matching this route. The all flag
        // is read from the query string and passed through unchanged.
        app.MapPost("/api/v2/retail/label-scales/{scaleId:guid}/download", async (
            Guid scaleId,
            [FromQuery] bool all,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            LabelScaleService s,
            CancellationToken ct) =>
        {
            // The actor is resolved before the download starts, so the service receives it
            // together with the scale id and the flag.
            var actor = await a.FromClaimsAsync(u, ct);
            var result = await s.DownloadProductsAsync(scaleId, all, actor, ct);
            return result;
        })
        .WithName("RetailDownloadLabelScaleProducts")
        .WithSummary("Descarga productos al firmware de la balanza etiquetadora")
        .Produces<LabelScaleActionResult>(StatusCodes.Status200OK)
        .RequireAuthorization();
    }
}
