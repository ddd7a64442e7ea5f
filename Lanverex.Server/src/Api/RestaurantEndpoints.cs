/*
 * Registers the restaurant HTTP API under one authenticated route group and maps the real-time hub
 * at HubPath. Nearly every handler follows the same path: the framework binds route values, query
 * values or a JSON body, the handler resolves the caller's Actor from the ClaimsPrincipal through
 * ActorResolver, and then it calls a RestaurantService or RestaurantAdminService method with that
 * actor. A few admin reads skip the actor and are guarded only by RequirePermission, and the calls
 * that start or add to a sale carry RequireSellingLicense. Handlers that return nothing answer 204
 * No Content, and the rest let minimal APIs serialize whatever the service returns.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Lanverex.Application;
using Lanverex.Application.Restaurant;
using Lanverex.Server.Licensing;
using Lanverex.Contracts;
using Microsoft.AspNetCore.SignalR;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

/// <summary>Endpoints de restaurante. Autz: bearer (operador @mesa/@pos) o device-JWT de
/// sesión activa (endurecido: sin doble credencial) + X-License. Actor vía ActorResolver.</summary>
public static class RestaurantEndpoints
{
    /// <summary>
    /// Public so other code can refer to the hub route, and used by the MapHub call at the end of
    /// MapRestaurantApi.
    /// </summary>
    public const string HubPath = "/hubs/restaurante";

    /// <summary>
    /// Extension method meant to be called once at startup; it returns the same builder so calls
    /// can be chained. The hub is mapped on app rather than on the group, so it gets neither the
    /// api/v1/restaurant prefix nor the group's RequireAuthorization.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantApi(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization with no policy applies the default policy, so every endpoint in
        // this group needs an authenticated caller. Per-endpoint permission and license
        // conventions are added on top of this and do not replace it.
        var g = app.MapGroup("api/v1/restaurant").RequireAuthorization();
        // A static local function cannot capture state, so each handler passes in its own
        // principal, resolver and token. Every handler awaits it inside the argument list, so the
        // actor is resolved before the service method runs, even when the actor is not the first
        // argument.
        static Task<Actor> ResolveActorAsync(ClaimsPrincipal u, ActorResolver a, CancellationToken ct) => a.ResolveAsync(u, ct);

        // ——— Salón Admin: layout + catálogo desde Reference/Floor, estaciones Admin ———
        g.MapGet("floor", async (ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.GetFloorAsync(await ResolveActorAsync(u, a, ct), ct));
        // Returns the service Task directly instead of awaiting it, and minimal APIs await and
        // serialize the result. No actor is resolved, so RequirePermission(Access.Floor) is the
        // only guard beyond the group's authentication.
        g.MapGet("tables", (RestaurantAdminService s, CancellationToken ct) => s.ListTablesAsync(ct)).RequirePermission(Access.Floor);
        // Same shape as the tables list: a read-only admin query gated by the Floor permission and
        // called without an actor.
        g.MapGet("zones", (RestaurantAdminService s, CancellationToken ct) => s.GetZonesAsync(ct)).RequirePermission(Access.Floor);
        // Create and update share SaveZoneAsync. A null id means a new zone, and the PUT below
        // passes the route id.
        g.MapPost("zones", async (SaveZoneRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.SaveZoneAsync(await ResolveActorAsync(u, a, ct), null, r, ct));
        // The :guid constraint makes a non-GUID segment fail to match this route instead of
        // reaching the handler.
        g.MapPut("zones/{id:guid}", async (Guid id, SaveZoneRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.SaveZoneAsync(await ResolveActorAsync(u, a, ct), id, r, ct));
        // Here the actor is the last argument to SaveTableAsync, unlike the zone call, and null
        // again marks a create.
        g.MapPost("tables", async (SaveTableRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.SaveTableAsync(r, null, await ResolveActorAsync(u, a, ct), ct));
        // Several tables are added from one request body in a single service call.
        g.MapPost("tables/bulk", async (BulkTablesRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.AddTablesInBulkAsync(r, await ResolveActorAsync(u, a, ct), ct));
        // Full edit of an existing table, keyed by the route id.
        g.MapPut("tables/{id:guid}", async (Guid id, SaveTableRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.SaveTableAsync(r, id, await ResolveActorAsync(u, a, ct), ct));
        // Only the position on the floor plan changes, using MoveTableRequest rather than the full
        // SaveTableRequest.
        g.MapPut("tables/{id:guid}/position", async (Guid id, MoveTableRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.MoveTableAsync(await ResolveActorAsync(u, a, ct), id, r, ct));
        // Goes to RestaurantService rather than the admin service, and returns 204 because
        // SetTableCleanAsync yields no value.
        g.MapPost("tables/{id:guid}/clean", async (Guid id, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
        {
            await s.SetTableCleanAsync(await ResolveActorAsync(u, a, ct), id, ct);
            return Results.NoContent();
        });

        // ——— Comandas ———
        g.MapPost("orders", async (OpenOrderRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.OpenAsync(await ResolveActorAsync(u, a, ct), r, ct)).RequireSellingLicense();
        // Reads one order for the resolved actor. No license requirement is attached to reads.
        g.MapGet("orders/{id:guid}", async (Guid id, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.GetAsync(await ResolveActorAsync(u, a, ct), id, ct));
        // Updates order-level data from UpdateOrderRequest. Item changes use the items routes
        // below.
        g.MapPut("orders/{id:guid}", async (Guid id, UpdateOrderRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.UpdateAsync(await ResolveActorAsync(u, a, ct), id, r, ct));
        // Both RequireSellingLicense and the NoEchoToCaller metadata are attached here. Any code
        // that reads that metadata from the endpoint sees it on this route and on the two item
        // routes that follow.
        g.MapPost("orders/{id:guid}/items", async (Guid id, AddOrderItemRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.AddItemAsync(await ResolveActorAsync(u, a, ct), id, r, ct)).RequireSellingLicense().WithMetadata(NoEchoToCaller.Instance);
        // Same conventions as adding an item. The order id and the item id both come from the
        // route.
        g.MapPut("orders/{id:guid}/items/{itemId:guid}", async (Guid id, Guid itemId, UpdateOrderItemRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.UpdateItemAsync(await ResolveActorAsync(u, a, ct), id, itemId, r, ct)).RequireSellingLicense().WithMetadata(NoEchoToCaller.Instance);
        // Carries NoEchoToCaller like the other item edits, but has no RequireSellingLicense.
        g.MapDelete("orders/{id:guid}/items/{itemId:guid}", async (Guid id, Guid itemId, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.RemoveItemAsync(await ResolveActorAsync(u, a, ct), id, itemId, ct)).WithMetadata(NoEchoToCaller.Instance);
        // Sending the order goes through the selling-license requirement, while marching at the
        // next route does not.
        g.MapPost("orders/{id:guid}/send", async (Guid id, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.SendAsync(await ResolveActorAsync(u, a, ct), id, ct)).RequireSellingLicense();
        // Called from the order side. The kitchen board uses its own kitchen/orders/{id}/march
        // route, which calls MarchFromKitchenAsync.
        g.MapPost("orders/{id:guid}/march", async (Guid id, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.MarchAsync(await ResolveActorAsync(u, a, ct), id, ct));
        // Voiding takes a VoidItemRequest body, which is passed through to VoidItemAsync
        // unchanged.
        g.MapPost("orders/{id:guid}/items/{itemId:guid}/void", async (Guid id, Guid itemId, VoidItemRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.VoidItemAsync(await ResolveActorAsync(u, a, ct), id, itemId, r, ct));
        // Courtesy, price override and price-list changes below each resolve the actor and forward
        // the body. Any permission check they need happens inside RestaurantService.
        g.MapPost("orders/{id:guid}/items/{itemId:guid}/courtesy", async (Guid id, Guid itemId, CourtesyRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.SetCourtesyAsync(await ResolveActorAsync(u, a, ct), id, itemId, r, ct));
        // Sets a single item's price from ItemPriceRequest, keyed by both route ids.
        g.MapPost("orders/{id:guid}/items/{itemId:guid}/price", async (Guid id, Guid itemId, ItemPriceRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.SetItemPriceAsync(await ResolveActorAsync(u, a, ct), id, itemId, r, ct));
        // Assigns the order's customer from SetOrderCustomerRequest.
        g.MapPut("orders/{id:guid}/customer", async (Guid id, SetOrderCustomerRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.SetCustomerAsync(await ResolveActorAsync(u, a, ct), id, r, ct));
        // Changes the price list of the whole order, while the next GET lists prices for a single
        // item.
        g.MapPut("orders/{id:guid}/price-list", async (Guid id, SetPriceListRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.SetPriceListAsync(await ResolveActorAsync(u, a, ct), id, r, ct));
        // GET route that returns the list prices for one item of one order.
        g.MapGet("orders/{id:guid}/items/{itemId:guid}/list-prices", async (Guid id, Guid itemId, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.ItemListPricesAsync(await ResolveActorAsync(u, a, ct), id, itemId, ct));
        // Splits one item, with the split details coming from SplitItemRequest.
        g.MapPost("orders/{id:guid}/items/{itemId:guid}/split", async (Guid id, Guid itemId, SplitItemRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.SplitItemAsync(await ResolveActorAsync(u, a, ct), id, itemId, r, ct));
        // Moves items out of this order, with the target and the item selection in
        // MoveItemsRequest.
        g.MapPost("orders/{id:guid}/move-items", async (Guid id, MoveItemsRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.MoveItemsAsync(await ResolveActorAsync(u, a, ct), id, r, ct));
        // Mover la comanda SOLA a otra mesa libre
        g.MapPost("orders/{id:guid}/move", async (Guid id, TableRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.MoveOrderAsync(await ResolveActorAsync(u, a, ct), id, r.TableId, ct));
        // Abrir la MISMA comanda en otra mesa (unión de sesión)
        g.MapPost("orders/{id:guid}/join", async (Guid id, TableRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.JoinTableAsync(await ResolveActorAsync(u, a, ct), id, r.TableId, ct));
        // Separar una mesa de una sesión unida
        g.MapDelete("orders/{id:guid}/tables/{tableId:guid}", async (Guid id, Guid tableId, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.SeparateTableAsync(await ResolveActorAsync(u, a, ct), id, tableId, ct));
        // Marks the order as asking for the bill, with no body.
        g.MapPost("orders/{id:guid}/request-bill", async (Guid id, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.RequestBillAsync(await ResolveActorAsync(u, a, ct), id, ct));
        // Dom.2: editar los datos de entrega de un pedido a domicilio.
        g.MapPut("orders/{id:guid}/delivery", async (Guid id, DeliveryInput r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.UpdateDeliveryAsync(await ResolveActorAsync(u, a, ct), id, r, ct));
        // Dispatch of an order takes a DispatchRequest body, and the next route marks the order
        // delivered with no body.
        g.MapPost("orders/{id:guid}/dispatch", async (Guid id, DispatchRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.DispatchAsync(await ResolveActorAsync(u, a, ct), id, r, ct));
        // Sets the delivered state through MarkDeliveredAsync for the resolved actor.
        g.MapPost("orders/{id:guid}/delivered", async (Guid id, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.MarkDeliveredAsync(await ResolveActorAsync(u, a, ct), id, ct));
        // A DELETE on the order calls CancelAsync and answers 204, so the route name reads as
        // removal but the service call is a cancel.
        g.MapDelete("orders/{id:guid}", async (Guid id, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
        {
            await s.CancelAsync(await ResolveActorAsync(u, a, ct), id, ct);
            return Results.NoContent();
        });
        // The pre-bill is a GET with no body, and it carries no license requirement.
        g.MapGet("orders/{id:guid}/prebill", async (Guid id, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.PreBillAsync(await ResolveActorAsync(u, a, ct), id, ct));
        // Billing is the last step of an order and goes through RequireSellingLicense, like
        // opening, adding and sending.
        g.MapPost("orders/{id:guid}/bill", async (Guid id, BillOrderRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.BillAsync(await ResolveActorAsync(u, a, ct), id, r, ct)).RequireSellingLicense();

        // ——— Menú + 86 ———
        g.MapGet("menu", async (ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.GetMenuAsync(await ResolveActorAsync(u, a, ct), ct));
        // soldOut is a non-nullable simple parameter outside the route, so minimal APIs bind it
        // from the query string and reject the request with 400 when it is missing or not a bool.
        // Example: PUT products/{id}/sold-out?soldOut=true.
        g.MapPut("products/{id:guid}/sold-out", async (Guid id, bool soldOut, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
        {
            await s.SetSoldOutAsync(await ResolveActorAsync(u, a, ct), id, soldOut, ct);
            return Results.NoContent();
        });

        // ——— KDS + estaciones ———
        // El tablero es de toda la cocina: no filtra por el login. ?stationId (opcional) selecciona
        // una estación.
        g.MapGet("kitchen", async (Guid? stationId, bool? expo, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
            await s.KitchenBoardAsync(await ResolveActorAsync(u, a, ct), stationId, expo ?? false, ct));
        // The kitchen batch actions take the item selection in a KitchenItemsRequest body and
        // answer 204.
        g.MapPut("kitchen/bump", async (KitchenItemsRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
        {
            // Bump and serve have the same shape and differ only in the service method they call.
            await s.BumpKitchenItemsAsync(await ResolveActorAsync(u, a, ct), r, ct);
            return Results.NoContent();
        });
        // Serve uses the same request body type as bump.
        g.MapPut("kitchen/serve", async (KitchenItemsRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
        {
            await s.ServeKitchenItemsAsync(await ResolveActorAsync(u, a, ct), r, ct);
            return Results.NoContent();
        });
        // Marches an order from the kitchen side through MarchFromKitchenAsync, as opposed to
        // orders/{id}/march.
        g.MapPost("kitchen/orders/{id:guid}/march", async (Guid id, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
        {
            await s.MarchFromKitchenAsync(await ResolveActorAsync(u, a, ct), id, ct);
            return Results.NoContent();
        });
        // ready comes from the query string and is required, so ?ready=false is an explicit
        // un-ready and not a default.
        g.MapPut("kitchen/items/{itemId:guid}", async (Guid itemId, bool ready, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
        {
            await s.SetItemReadyAsync(await ResolveActorAsync(u, a, ct), itemId, ready, ct);
            return Results.NoContent();
        });
        // The KitchenStepKind enum is bound from the query string. SetKitchenStepAsync takes the
        // item and the step first and the actor last, unlike most calls here.
        g.MapPut("kitchen/items/{itemId:guid}/step", async (Guid itemId, KitchenStepKind step, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
        {
            await s.SetKitchenStepAsync(itemId, step, await ResolveActorAsync(u, a, ct), ct);
            return Results.NoContent();
        });
        // The route id is a ticket id, passed to ReprintAsync as it stands.
        g.MapPost("kitchen/tickets/{id:guid}/reprint", async (Guid id, ClaimsPrincipal u, ActorResolver a, RestaurantService s, CancellationToken ct) =>
        {
            await s.ReprintAsync(await ResolveActorAsync(u, a, ct), id, ct);
            return Results.NoContent();
        });

        // Lists stations, gated by the Stations permission and called without an actor.
        g.MapGet("stations", (RestaurantAdminService s, CancellationToken ct) => s.ListStationsAsync(ct)).RequirePermission(Access.Stations);
        // Calls the static KitchenPrinter.InstalledPrinters without any service or actor. Its only
        // guard is the Stations permission on top of authentication.
        g.MapGet("stations/printers", () => Hardware.KitchenPrinter.InstalledPrinters()).RequirePermission(Access.Stations);
        // Create when id is null, update from the PUT below.
        g.MapPost("stations", async (SaveStationRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.SaveStationAsync(await ResolveActorAsync(u, a, ct), null, r, ct));
        // Updates an existing station, keyed by the route id.
        g.MapPut("stations/{id:guid}", async (Guid id, SaveStationRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.SaveStationAsync(await ResolveActorAsync(u, a, ct), id, r, ct));
        // Wraps the string from TestStationAsync in an anonymous object, so the client receives
        // JSON shaped as {"message": "..."}.
        g.MapPost("stations/{id:guid}/test", async (Guid id, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            Results.Ok(new { message = await s.TestStationAsync(await ResolveActorAsync(u, a, ct), id, ct) }));

        // ——— Modificadores / recetas / precios por canal ———
        g.MapGet("modifiers", (RestaurantAdminService s, CancellationToken ct) => s.GetModifierGroupsAsync(ct))
            .RequirePermission(Access.Reference);
        // SaveModifierGroupAsync takes the id first and the actor last, and null means a new
        // group.
        g.MapPost("modifiers", async (SaveModifierGroupRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.SaveModifierGroupAsync(null, r, await ResolveActorAsync(u, a, ct), ct));
        // Updates an existing modifier group, keyed by the route id.
        g.MapPut("modifiers/{id:guid}", async (Guid id, SaveModifierGroupRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.SaveModifierGroupAsync(id, r, await ResolveActorAsync(u, a, ct), ct));
        // The unpaged product list shares the Reference permission with the paged and single-item
        // reads below.
        g.MapGet("products", (RestaurantAdminService s, CancellationToken ct) => s.GetProductKitchenAsync(ct))
            .RequirePermission(Access.Reference);
        // Missing query values fall back to defaults before the query object is built:
        // onlyWithoutKitchen false, skip 0, take 50. Example: products/page?search=soup becomes
        // ProductKitchenQuery("soup", null, null, false, 0, 50).
        g.MapGet("products/page", (string? search, Guid? categoryId, Guid? stationId, bool? onlyWithoutKitchen, int? skip, int? take, RestaurantAdminService s, CancellationToken ct) =>
            s.ProductsKitchenAsync(new ProductKitchenQuery(search, categoryId, stationId, onlyWithoutKitchen ?? false, skip ?? 0, take ?? 50), ct))
            .RequirePermission(Access.Reference);
        // Because of the :guid constraint, products/page cannot match this route, so the literal
        // page route and the id route do not collide.
        g.MapGet("products/{id:guid}", (Guid id, RestaurantAdminService s, CancellationToken ct) => s.GetProductKitchenAsync(id, ct))
            .RequirePermission(Access.Reference);
        // A GET on modifiers/uses does not clash with PUT modifiers/{id}, both because the verbs
        // differ and because uses is not a GUID.
        g.MapGet("modifiers/uses", (RestaurantAdminService s, CancellationToken ct) => s.GetModifierUsesAsync(ct))
            .RequirePermission(Access.Reference);
        // Saves a product's kitchen settings, with the id first and the actor last.
        g.MapPut("products/{id:guid}", async (Guid id, SaveProductKitchenRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.SaveProductKitchenAsync(id, r, await ResolveActorAsync(u, a, ct), ct));
        // Reads the category-to-station assignments, gated by the Reference permission.
        g.MapGet("category-stations", (RestaurantAdminService s, CancellationToken ct) => s.GetCategoryStationsAsync(ct))
            .RequirePermission(Access.Reference);
        // The body is a JSON array bound to IReadOnlyList<CategoryStationInput>, so the whole list
        // is sent in one request.
        g.MapPut("category-stations", async (IReadOnlyList<CategoryStationInput> r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.SaveCategoryStationsAsync(await ResolveActorAsync(u, a, ct), r, ct));
        // The price-rule read is gated by Reference, and the create and update routes below
        // resolve an actor instead.
        g.MapGet("price-rules", (RestaurantAdminService s, CancellationToken ct) => s.GetPriceRulesAsync(ct))
            .RequirePermission(Access.Reference);
        // Create when id is null, update from the PUT below.
        g.MapPost("price-rules", async (SavePriceRuleRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.SavePriceRuleAsync(await ResolveActorAsync(u, a, ct), null, r, ct));
        // Updates an existing price rule, keyed by the route id.
        g.MapPut("price-rules/{id:guid}", async (Guid id, SavePriceRuleRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.SavePriceRuleAsync(await ResolveActorAsync(u, a, ct), id, r, ct));

        // ——— Reservas ———
        g.MapGet("reservations", async (DateOnly date, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.GetReservationsAsync(await ResolveActorAsync(u, a, ct), date, ct));
        // Create and update share SaveReservationAsync, with null marking a create.
        g.MapPost("reservations", async (SaveReservationRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.SaveReservationAsync(await ResolveActorAsync(u, a, ct), null, r, ct));
        // Updates an existing reservation, keyed by the route id.
        g.MapPut("reservations/{id:guid}", async (Guid id, SaveReservationRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.SaveReservationAsync(await ResolveActorAsync(u, a, ct), id, r, ct));
        // status is a plain int from the query string and is forwarded without any check here.
        g.MapPut("reservations/{id:guid}/status", async (Guid id, int status, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.SetReservationStatusAsync(await ResolveActorAsync(u, a, ct), id, status, ct));

        // ——— Reportes de salón ———
        g.MapGet("reports/tips", async (DateOnly from, DateOnly to, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.GetTipReportAsync(await ResolveActorAsync(u, a, ct), from, to, ct));
        // from and to are required DateOnly query values, parsed by the framework before the
        // handler runs.
        g.MapGet("reports/courtesies", async (DateOnly from, DateOnly to, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            await s.GetCourtesyReportAsync(await ResolveActorAsync(u, a, ct), from, to, ct));

        // ——— Emparejamiento del POS: datos de conexión ———
        g.MapGet("pairing", async (ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            s.GetPairing(await ResolveActorAsync(u, a, ct)));

        // The hub lives outside the api/v1/restaurant group, so its route is exactly HubPath.
        app.MapHub<Api.RestaurantHub>(HubPath);
        // Returns the original builder rather than the group, so chained calls continue at the app
        // level.
        return app;
    }
}
