/*
 * Exposes the retail catalog and tax configuration over HTTP by mapping minimal-API routes onto
 * CatalogService and TaxSettingsService. Reads go straight to a service and return its result.
 * Each write awaits its service call first, then publishes an "invalidate" SaleEvent on
 * ISaleBroadcaster. The event names the data kind and, for single-entity changes, the entity id.
 * Because publishing follows the await, a write that throws sends no event, so listeners are not
 * told to refetch after a failed change. Date-scoped tax reads take an optional "at" query value,
 * which ParseAt turns into a DateOnly.
 */
using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class RetailEndpoints
{
    /// <summary>
    /// Builds an invalidation event that carries no sale fields. The payload holds only the kind,
    /// such as "items" or "taxes", and an optional entity id, stamped with the current UTC time. A
    /// null id marks the whole kind as changed rather than one entity.
    /// </summary>
    private static void PublishInvalidation(ISaleBroadcaster bus, string kind, string? id = null) =>
        bus.Publish(new SaleEvent(
            Type: "invalidate",
            SaleId: null,
            Status: null,
            Schema: null,
            Ts: DateTimeOffset.UtcNow,
            Data: new SaleInvalidationData(kind, id)));

    /// <summary>
    /// Awaits a write and, only if it completes, sends a kind-wide invalidation event.
    /// </summary>
    private static async Task<T> PublishAfterAsync<T>(Task<T> write, ISaleBroadcaster bus, string kind)
    {
        // If the write faults or is cancelled, the await rethrows here and the publish below is
        // skipped. The task is already running when it arrives, because the caller evaluates the
        // service call as an argument.
        var result = await write;
        PublishInvalidation(bus, kind);
        return result;
    }

    /// <summary>
    /// Awaits a write and, only if it completes, sends a kind-wide invalidation event.
    /// </summary>
    private static async Task PublishAfterAsync(Task write, ISaleBroadcaster bus, string kind)
    {
        // A minimal-API handler that returns this non-generic Task gives an empty success response
        // once the write and the publish complete.
        await write;
        PublishInvalidation(bus, kind);
    }

    /// <summary>
    /// Some handlers take an Actor parameter directly. Others build one from the ClaimsPrincipal
    /// through ActorResolver.Resolve. Both forms pass it to the service as the actor argument.
    /// </summary>
    public static IEndpointRouteBuilder MapRetailEndpoints(this IEndpointRouteBuilder app)
    {
        // ── ítems ─────────────────────────────────────────────────────────────

        app.MapGet("/api/items", async (bool? active, CatalogService catalog, CancellationToken ct)
            => Results.Ok(await catalog.ListItemsAsync(active, ct)));

        app.MapPost("/api/items", async (ItemDto dto, Actor actor, CatalogService catalog, ISaleBroadcaster bus, CancellationToken ct) =>
        {
            // Creation publishes without an id, so listeners treat the whole item kind as changed.
            // The update and delete routes below pass the route id instead.
            var saved = await catalog.CreateItemAsync(dto, actor, ct);
            PublishInvalidation(bus, "items");
            return Results.Ok(saved);
        });

        app.MapPut("/api/items/{id}", async (string id, ItemDto dto, Actor actor, CatalogService catalog, ISaleBroadcaster bus, CancellationToken ct) =>
        {
            // The record copy replaces any Id in the body with the route id, so the item updated
            // is always the one named in the URL.
            var saved = await catalog.UpdateItemAsync(dto with { Id = id }, actor, ct);
            PublishInvalidation(bus, "items", id);
            return Results.Ok(saved);
        });

        app.MapDelete("/api/items/{id}", async (string id, Actor actor, CatalogService catalog, ISaleBroadcaster bus, CancellationToken ct) =>
        {
            await catalog.DeleteItemAsync(id, actor, ct);
            PublishInvalidation(bus, "items", id);
            return Results.NoContent();
        });

        // ── métodos de pago ───────────────────────────────────────────────────

        app.MapGet("/api/payment-methods", async (bool? active, CatalogService catalog, CancellationToken ct)
            => Results.Ok(await catalog.ListPaymentMethodsAsync(active, ct)));

        app.MapPost("/api/payment-methods", async (PaymentMethodDto dto, Actor actor, CatalogService catalog, ISaleBroadcaster bus, CancellationToken ct) =>
        {
            var saved = await catalog.CreatePaymentMethodAsync(dto, actor, ct);
            PublishInvalidation(bus, "payment-methods");
            return Results.Ok(saved);
        });

        app.MapPut("/api/payment-methods/{id}", async (string id, PaymentMethodDto dto, Actor actor, CatalogService catalog, ISaleBroadcaster bus, CancellationToken ct) =>
        {
            var saved = await catalog.UpdatePaymentMethodAsync(dto with { Id = id }, actor, ct);
            PublishInvalidation(bus, "payment-methods", id);
            return Results.Ok(saved);
        });

        app.MapDelete("/api/payment-methods/{id}", async (string id, Actor actor, CatalogService catalog, ISaleBroadcaster bus, CancellationToken ct) =>
        {
            await catalog.DeletePaymentMethodAsync(id, actor, ct);
            PublishInvalidation(bus, "payment-methods", id);
            return Results.NoContent();
        });

        // ── retenciones IVA ───────────────────────────────────────────────────

        // GET /api/retentions?all=true devuelve también las desactivadas (admin);
        // por defecto solo las activas (la caja/agente usan el catálogo activo).
        app.MapGet("/api/retentions", async (bool? all, CatalogService catalog, CancellationToken ct)
            => Results.Ok(await catalog.ListRetentionsAsync(all is not true, ct)));

        // This route and POST /api/taxes/retentions both publish the "retentions" kind, even
        // though that one saves through TaxSettingsService. A listener on that kind therefore
        // refreshes after either route.
        app.MapPost("/api/retentions", async (SaveRetentionRequest r, Actor actor, CatalogService catalog, ISaleBroadcaster bus, CancellationToken ct) =>
        {
            var saved = await catalog.SaveRetentionAsync(r, actor, ct);
            PublishInvalidation(bus, "retentions");
            return Results.Ok(saved);
        });

        // ── tasas IVA ─────────────────────────────────────────────────────────

        // GET /api/tax-rates?all=true devuelve también las desactivadas
        app.MapGet("/api/tax-rates", async (bool? all, CatalogService catalog, CancellationToken ct)
            => Results.Ok(await catalog.ListTaxRatesAsync(all is not true, ct)));

        // Tax-rate saves publish under "taxes" rather than a kind of their own. The value from
        // SaveTaxRateAsync becomes the response body directly, without a Results.Ok wrapper.
        app.MapPost("/api/tax-rates", async (SaveTaxRateRequest r, ClaimsPrincipal u, ActorResolver a, CatalogService s, ISaleBroadcaster bus, CancellationToken ct)
            => await PublishAfterAsync(s.SaveTaxRateAsync(r, a.Resolve(u), ct), bus, "taxes"));

        // ── impuestos configurables (isc | impBebidas | iva) + vigencias ──────

        app.MapGet("/api/taxes", async (CatalogService catalog, CancellationToken ct)
            => Results.Ok(await catalog.ListTaxesStateAsync(ct)));

        // Catálogo versionado

        app.MapPost("/api/taxes", async (SaveTaxDefRequest r, Actor actor, CatalogService catalog, ISaleBroadcaster bus, CancellationToken ct) =>
        {
            // The response carries only the value the service returns from the save, not the full
            // definition.
            var id = await catalog.SaveTaxDefAsync(r, actor, ct);
            PublishInvalidation(bus, "taxes");
            return Results.Ok(id);
        });

        app.MapDelete("/api/taxes/{id}", async (string id, Actor actor, CatalogService catalog, ISaleBroadcaster bus, CancellationToken ct) =>
        {
            await catalog.DeleteTaxDefAsync(id, actor, ct);
            PublishInvalidation(bus, "taxes", id);
            return Results.NoContent();
        });

        // Elementos gravados (flags item_tax_*), análogo a retenciones por ítem

        app.MapGet("/api/taxes/items", async (string? tax, CatalogService catalog, CancellationToken ct)
            => Results.Ok(await catalog.ListTaxItemsAsync(tax, ct)));

        app.MapPost("/api/taxes/items", async (SaveTaxItemRequest r, Actor actor, CatalogService catalog, ISaleBroadcaster bus, CancellationToken ct) =>
        {
            await catalog.SaveTaxItemAsync(r, actor, ct);
            PublishInvalidation(bus, "taxes");
            return Results.NoContent();
        });

        app.MapDelete("/api/taxes/items/{itemId}/{tax}", async (string itemId, string tax, Actor actor, CatalogService catalog, ISaleBroadcaster bus, CancellationToken ct) =>
        {
            await catalog.DeleteTaxItemAsync(itemId, tax, actor, ct);
            // The item id, not the tax code, goes into the event. So a "taxes" invalidation id can
            // name a tax definition (delete above) or an item, and the id alone does not say
            // which.
            PublishInvalidation(bus, "taxes", itemId);
            return Results.NoContent();
        });

        // The defaults object is returned as-is, and the framework serializes it as JSON with a
        // success status.
        app.MapGet("/api/taxes/defaults", async (TaxSettingsService s, CancellationToken ct)
            => await s.GetDefaultsAsync(ct));

        // Same pattern as the tax-rate save: the actor is resolved from the request principal
        // before the call starts. A successful save of defaults invalidates the whole "taxes"
        // kind.
        app.MapPut("/api/taxes/defaults", async (TaxDefaultsDto r, ClaimsPrincipal u, ActorResolver a, TaxSettingsService s, ISaleBroadcaster bus, CancellationToken ct)
            => await PublishAfterAsync(s.SaveDefaultsAsync(r, a.Resolve(u), ct), bus, "taxes"));

        app.MapGet("/api/taxes/retentions", async (TaxSettingsService s, CancellationToken ct)
            => await s.ListRetentionsAsync(ct));

        // The actor is resolved the same way, but this route invalidates "retentions" rather than
        // "taxes".
        app.MapPost("/api/taxes/retentions", async (SaveRetentionRequest r, ClaimsPrincipal u, ActorResolver a, TaxSettingsService s, ISaleBroadcaster bus, CancellationToken ct)
            => await PublishAfterAsync(s.SaveRetentionAsync(r, a.Resolve(u), ct), bus, "retentions"));

        // ── versionado POR VIGENCIAS (nuevas rutas bajo /api/tax) ─

        app.MapPost("/api/tax/item-tax/replace", async (ReplaceItemTaxRequest r, Actor actor, CatalogService catalog, ISaleBroadcaster bus, CancellationToken ct) =>
        {
            // Replacing an item's tax vigencias publishes "taxes" with that item id. The retention
            // replacement below does the same, so per-item retention changes reach listeners under
            // the tax kind, not "retentions".
            await catalog.ReplaceItemTaxAsync(r, actor, ct);
            PublishInvalidation(bus, "taxes", r.ItemId);
            return Results.NoContent();
        });

        app.MapPost("/api/tax/item-retention/replace", async (ReplaceItemRetentionRequest r, Actor actor, CatalogService catalog, ISaleBroadcaster bus, CancellationToken ct) =>
        {
            await catalog.ReplaceItemRetentionAsync(r, actor, ct);
            PublishInvalidation(bus, "taxes", r.ItemId);
            return Results.NoContent();
        });

        // Default vigencias are not tied to one item, so this event carries no id and the whole
        // tax kind is invalidated.
        app.MapPost("/api/tax/default/replace", async (ReplaceTaxDefaultRequest r, Actor actor, TaxSettingsService tax, ISaleBroadcaster bus, CancellationToken ct) =>
        {
            await tax.ReplaceDefaultVigenciasAsync(r, actor, ct);
            PublishInvalidation(bus, "taxes");
            return Results.NoContent();
        });

        // A missing, blank or unparsable "at" falls back to BusinessDateTime.LimaToday(). The
        // result is the item's tax state as of that date.
        app.MapGet("/api/tax/item-tax/{itemId}", async (string itemId, string? at, CatalogService catalog, CancellationToken ct)
            => Results.Ok(await catalog.GetItemTaxAsync(itemId, ParseAt(at), ct)));

        app.MapGet("/api/tax/item-retention/{itemId}", async (string itemId, string? at, CatalogService catalog, CancellationToken ct)
            => Results.Ok(await catalog.GetItemRetentionAsync(itemId, ParseAt(at), ct)));

        // Uses the same "at" fallback as the item lookups above. Returns the default rows in force
        // on the resolved date.
        app.MapGet("/api/tax/default/rows", async (string? at, TaxSettingsService tax, CancellationToken ct)
            => Results.Ok(await tax.GetActiveDefaultRowsAsync(ParseAt(at), ct)));

        // Both route values are handed to the service as given and filter audit entries to one
        // entity of one kind. The route below lists entries across all kinds.
        app.MapGet("/api/tax/audit/{kind}/{entityId}", async (string kind, string entityId, CatalogService catalog, CancellationToken ct)
            => Results.Ok(await catalog.ListTaxAuditAsync(kind, entityId, ct)));

        // This route takes no filters and returns the service's full tax audit list.
        app.MapGet("/api/tax/audit", async (CatalogService catalog, CancellationToken ct)
            => Results.Ok(await catalog.ListTaxAuditAllAsync(ct)));

        // Fecha "hoy" efectiva del negocio (resolver único en TaxSettingsService).
        app.MapGet("/api/tax/today", async (TaxSettingsService tax, CancellationToken ct)
            => Results.Ok((await tax.GetBusinessTodayAsync(ct)).ToString("yyyy-MM-dd")));

        // Returning the same builder lets startup code chain further mappings after
        // MapRetailEndpoints.
        return app;
    }

    /// <summary>
    /// Parsea el parámetro de consulta <c>at</c> (yyyy-MM-dd); usa
    /// <see cref="BusinessDateTime.LimaToday"/> si falta o es inválido.
    /// </summary>
    private static DateOnly ParseAt(string? at) =>
        !string.IsNullOrWhiteSpace(at) && DateOnly.TryParse(at, out var d)
            ? d
            : BusinessDateTime.LimaToday();
}
