/*
 * Maps the POS client's restaurant routes onto the endpoint builder. Every handler follows the
 * same path: it turns the request's claims principal into an actor through the resolver, then
 * passes that actor, any route id or request body, and the cancellation token to one restaurant
 * service method and returns its result. The handlers hold no state of their own, so nothing here
 * enforces an order between calls such as bill, print, resend and close.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using Lanverex.Application.Restaurant;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

/// <summary>
/// Operational restaurant-service API for the POS client: menu, open orders, bill, print queue.
/// </summary>
public static class RestaurantApi
{
    public static IEndpointRouteBuilder MapRestaurant(this IEndpointRouteBuilder app)
    {
        // Menu
        app.MapGet("/api/ops/restaurant/menu", async (System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, RestaurantService svc, CancellationToken ct) =>
        {
            // The menu call is the only one that passes just the actor and token, with no id or
            // body.
            var actor = actors.From(user);
            return await svc.GetMenuAsync(actor, ct);
        });

        // Service bill — server-computed
        app.MapPost("/api/ops/restaurant/orders/{id:guid}/bill", async (Guid id, BillOrderRequest req, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, RestaurantService svc, CancellationToken ct) =>
        {
            // The {id:guid} route constraint means a non-GUID id never reaches this handler; the
            // bill body and actor go to the service, which computes the bill.
            var actor = actors.From(user);
            var dto = await svc.BillAsync(id, req, actor, ct);
            return dto;
        });

        // Printable bill document
        app.MapGet("/api/ops/restaurant/orders/{id:guid}/print", async (Guid id, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, RestaurantService svc, CancellationToken ct) =>
        {
            var actor = actors.From(user);
            var doc = await svc.GetPrintDocumentAsync(id, actor, ct);
            return doc;
        });

        // Print queue
        app.MapGet("/api/ops/restaurant/orders/{id:guid}/print-jobs", async (Guid id, CancellationToken ct, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, RestaurantService svc) =>
        {
            // Unlike the other handlers, this one wraps the service result in Results.Ok, so a
            // completed call always answers 200 with the print jobs as its body.
            var actor = actors.From(user);
            return Results.Ok(await svc.GetPrintJobsAsync(id, actor, ct));
        });

        // Resend last bill
        app.MapPost("/api/ops/restaurant/orders/{id:guid}/print-resend", async (Guid id, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, RestaurantService svc, CancellationToken ct) =>
        {
            var actor = actors.From(user);
            return await svc.ResendLastBillAsync(id, actor, ct);
        });

        // Close order → sale
        app.MapPost("/api/ops/restaurant/orders/{id:guid}/close", async (Guid id, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, RestaurantService svc, CancellationToken ct) =>
        {
            var actor = actors.From(user);
            return await svc.CloseOrderAsync(id, actor, ct);
        });

        // Re-request last bill from host
        app.MapPost("/api/ops/restaurant/orders/{id:guid}/re-request", async (Guid id, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, RestaurantService svc, CancellationToken ct) =>
        {
            var actor = actors.From(user);
            var result = await svc.ReRequestBillAsync(id, actor, ct);
            return result;
        });

        // Table seat management
        app.MapPost("/api/ops/restaurant/seats", async (SetTableSeatsRequest req, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, RestaurantService svc, CancellationToken ct) =>
        {
            var actor = actors.From(user);
            // Seat changes are identified by the request body rather than by a route id.
            var seat = await svc.SetTableSeatsAsync(req, actor, ct);
            return seat;
        });

        // Returning the builder lets callers chain further mappings.
        return app;
    }
}
