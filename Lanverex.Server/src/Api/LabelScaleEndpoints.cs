/*
 * Maps the label-scale routes under api/v1: the scale catalog, the tax for the free-price product,
 * pending scale tickets charged at the till, and loading a ticket into a POS draft. Every route
 * needs an authenticated user, and each GET route also needs a named permission. Each write route
 * first turns the request's ClaimsPrincipal into an application actor through Actor, then hands it
 * to LabelScaleService or PosService.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Lanverex.Application;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.Api;

public static class LabelScaleEndpoints
{
    public static IEndpointRouteBuilder MapLabelScaleApi(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("api/v1").RequireAuthorization();

        //Catálogo de básculas (etiquetas en control)
        g.MapGet("label-scales", (LabelScaleService s, CancellationToken ct) =>
            s.GetScalesAsync(ct)).RequirePermission("catalog.manage");
        // Passes null as the scale id, while the PUT below passes the route id; both go through
        // SaveScaleAsync.
        g.MapPost("label-scales", async (SaveLabelScaleRequest r,
            ClaimsPrincipal u, ActorResolver a, LabelScaleService s,
                CancellationToken ct) =>
            await s.SaveScaleAsync(await Actor(u, a, ct), null, r, ct));
        g.MapPut("label-scales/{id:guid}", async (Guid id,
            SaveLabelScaleRequest r, ClaimsPrincipal u, ActorResolver a,
            LabelScaleService s, CancellationToken ct) =>
            await s.SaveScaleAsync(await Actor(u, a, ct), id, r, ct));
        // Takes the same SaveLabelScaleRequest body as the save routes, not a stored scale id.
        g.MapPost("label-scales/test", async (SaveLabelScaleRequest r,
            ClaimsPrincipal u, ActorResolver a, LabelScaleService s,
            CancellationToken ct) =>
            await s.TestAsync(await Actor(u, a, ct), r, ct));
        // scaleId and all are bound from the query string. A missing all becomes false, so a
        // request with neither sends a null scaleId and false to SendNowAsync.
        g.MapPost("label-scales/send", async (Guid? scaleId, bool? all,
            ClaimsPrincipal u, ActorResolver a, LabelScaleService s,
                CancellationToken ct) =>
            await s.SendNowAsync(await Actor(u, a, ct), scaleId,
                all ?? false, ct));
        g.MapGet("label-scales/{id:guid}/rejected", (Guid id,
            LabelScaleService s, CancellationToken ct) =>
            s.GetRejectedAsync(id, ct)).RequirePermission("catalog.manage");
        //Impuesto para el producto de precio libre en venta de bascula
        g.MapGet("label-scales/free-price-tax", (LabelScaleService s,
            CancellationToken ct) =>
            s.GetFreePriceTaxAsync(ct)).RequirePermission("catalog.manage");
        g.MapPut("label-scales/free-price-tax", async (FreePriceTaxDto r,
            ClaimsPrincipal u, ActorResolver a, LabelScaleService s,
            CancellationToken ct) =>
            await s.SetFreePriceTaxAsync(await Actor(u, a, ct), r, ct));

        //Tiquetes de venta de bascula (cobrar en caja)
        g.MapGet("scale-tickets", (string? number, LabelScaleService s,
            CancellationToken ct) =>
            s.GetPendingTicketsAsync(number, ct))
            .RequirePermission("sales.create");
        g.MapPost("scale-tickets/{id:guid}/void", async (Guid id,
            ClaimsPrincipal u, ActorResolver a, LabelScaleService s,
                CancellationToken ct) =>
            await s.VoidTicketAsync(await Actor(u, a, ct), id, ct));
        // Unlike the other routes, this one uses PosService and also requires a selling license.
        g.MapPost("pos/draft/{id:guid}/scale-ticket", async (Guid id,
            LoadScaleTicketRequest r, ClaimsPrincipal u, ActorResolver a,
            PosService s, CancellationToken ct) =>
            await s.LoadScaleTicketAsync(await Actor(u, a, ct), id, r, ct))
            .RequireSellingLicense();
        return app;
    }

    /// <summary>
    /// The return type is written as Application.Actor because this method's own name, Actor, would
    /// otherwise hide the type.
    /// </summary>
    internal static Task<Application.Actor> Actor(ClaimsPrincipal user,
        ActorResolver actors, CancellationToken ct) => actors.ResolveAsync(user, ct);
}
