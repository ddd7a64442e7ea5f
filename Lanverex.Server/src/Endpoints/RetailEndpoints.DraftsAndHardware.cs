/*
 * Maps HTTP routes for point-of-sale drafts, the cash drawer, the receipt printer and fiscal
 * control operations onto PosService and the hardware services. Most handlers resolve the acting
 * user through ActorResolver and make one service call, passing along the request's cancellation
 * token. Responses take three forms: the service result wrapped in a 200, an empty 200 once the
 * call completes, or the service task returned as is for the framework to serialize.
 */
using System.Security.Claims;
using Lanverex.Application.Hardware;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class RetailEndpoints
{
    public static void Map(WebApplication app)
    {
        // registerId has no route placeholder, so it must be supplied as a query-string value.
        app.MapGet("/api/retail/drafts", async (Guid registerId, PosService s, CancellationToken ct) => Results.Ok(await s.PullDraftsAsync(registerId, ct)));
        // The template has no placeholders, so id and registerId both bind from the query string.
        // An omitted authorizationId arrives as null. The actor is resolved from the
        // ClaimsPrincipal rather than through the parameterless Resolve.
        app.MapPost("/api/retail/drafts/new", (Guid id, Guid registerId, Guid? authorizationId, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) => s.CreateDraftAsync(id, registerId, authorizationId, a.Resolve(u), ct));
        app.MapGet("/api/retail/drafts/open", (Guid id, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) => s.GetOpenDraftsAsync(id, a.Resolve(u), ct));
        app.MapGet("/api/retail/drafts/all", (ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) => s.GetHeldDraftsAsync(a.Resolve(u), ct));
        // The draft id comes from the route, where the guid constraint turns non-GUID segments
        // into 404. registerId still comes from the query string.
        app.MapPost("/api/retail/drafts/{id:guid}/acquire", (Guid id, Guid registerId, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) => s.AcquireDraftAsync(id, registerId, a.Resolve(u), ct));
        // The draft data binds from the JSON request body.
        app.MapPost("/api/retail/drafts", async (DraftUpsertRequest r, ActorResolver a, PosService s, CancellationToken ct) => Results.Ok(await s.UpsertDraftAsync(r, a.Resolve(), ct)));
        app.MapPost("/api/retail/drafts/{id:guid}/release", async (Guid id, ActorResolver a, PosService s, CancellationToken ct) => { await s.ReleaseDraftAsync(id, a.Resolve(), ct); return Results.Ok(); });
        app.MapPost("/api/retail/drafts/{id:guid}/discard", async (Guid id, ActorResolver a, PosService s, CancellationToken ct) => { await s.DiscardDraftAsync(id, a.Resolve(), ct); return Results.Ok(); });
        app.MapPost("/api/retail/drafts/{id:guid}/collect", async (Guid id, ActorResolver a, PosService s, CancellationToken ct) => Results.Ok(await s.CollectDraftAsync(id, a.Resolve(), ct)));
        // The drawer is opened before the open is recorded, so if OpenAsync throws,
        // MarkDrawerOpenedAsync is never reached.
        app.MapPost("/api/hardware/drawer/open", async (ActorResolver a, IDrawerService d, PosService s, CancellationToken ct) => { await d.OpenAsync(ct); await s.MarkDrawerOpenedAsync(a.Resolve(), ct); return Results.Ok(); });
        // No actor is resolved or passed for a cut.
        app.MapPost("/api/hardware/printer/cut", async (IPosPrinterService printer, CancellationToken ct) => { await printer.CutAsync(ct); return Results.Ok(); });
        app.MapPost("/api/retail/drafts/{id:guid}/checkout", async (Guid id, ActorResolver a, PosService s, CancellationToken ct) => Results.Ok(await s.CheckoutAsync(id, a.Resolve(), ct)));
        app.MapPost("/api/retail/drafts/{id:guid}/print", async (Guid id, ActorResolver a, PosService s, CancellationToken ct) => { await s.PrintCheckoutAsync(id, a.Resolve(), ct); return Results.Ok(); });
        // The ncf routes take no input beyond the actor.
        app.MapPost("/api/retail/ncf/fiscal-invoice", async (ActorResolver a, PosService s, CancellationToken ct) => { await s.GenerateFiscalInvoiceAsync(a.Resolve(), ct); return Results.Ok(); });
        app.MapPost("/api/retail/ncf/new", async (ActorResolver a, PosService s, CancellationToken ct) => { await s.GenerateNewControlAsync(a.Resolve(), ct); return Results.Ok(); });
        app.MapPost("/api/retail/ncf/fiscal-summary", async (ActorResolver a, PosService s, CancellationToken ct) => { await s.PrintFiscalSummaryAsync(a.Resolve(), ct); return Results.Ok(); });
    }
}
