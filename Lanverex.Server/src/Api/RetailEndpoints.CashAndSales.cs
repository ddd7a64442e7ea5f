/*
 * Registers the retail HTTP API (cash sessions, movements and concepts, POS sales, price rules,
 * coupons, sellers, currencies and exchange rates) as one route group under /api/retail. Most
 * handlers first turn the request's ClaimsPrincipal into an actor through CurrentActorAsync and
 * ActorResolver, then pass that actor, the route and body values and the CancellationToken to an
 * injected application service, returning that service's result as the response. The fiscal
 * callbacks and the price-rule listing skip the actor step. Handlers for commands that return
 * nothing reply 204 No Content. Create and update endpoints share one service method: POST passes
 * a null id, PUT passes the route id.
 */
using Microsoft.AspNetCore.Authorization;
using Lanverex.Application;
using Lanverex.Application.Retail;
using Lanverex.Application.Restaurant;
using Lanverex.Application.Security;
using Lanverex.Contracts;
using Lanverex.Domain.Aggregates.Tenancy;
using Lanverex.Server.Auth;
using System.Security.Claims;

namespace Lanverex.Server.Api;

/// <summary>
/// Retail API — catálogo de artículos, recetario, tickets y cobro.
/// </summary>
public static partial class RetailEndpoints
{
    /// <summary>
    /// Extension method run once at startup. It returns the original builder rather than the group,
    /// so further mappings chained by the caller land at the root and not under /api/retail.
    /// </summary>
    public static IEndpointRouteBuilder MapRetailEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits both conventions from this group. RequireAuthorization with
        // no arguments applies the default authorization policy, and the named rate-limit policy
        // from RateLimitSetup.ApiPolicy throttles all retail calls alike.
        var g = app.MapGroup("/api/retail").RequireAuthorization()
            .RequireRateLimiting(RateLimitSetup.ApiPolicy);

        // ── Impresora fiscal HKA ──
        // El puente local entrega el resultado real de la impresión.
        g.MapPost("/sales/{saleId}/fiscal/confirm",
            async (Guid saleId, ConfirmFiscalDeviceRequest r, FiscalDeviceService s, CancellationToken ct) =>
            {
                // No actor is resolved here; the sale id and the bridge's report go straight to
                // FiscalDeviceService. The endpoint answers 204 with no body, so the caller only
                // learns success or an error status.
                await s.ConfirmAsync(saleId, r, ct);
                return Results.NoContent();
            });

        // Failure counterpart of the confirm callback, with the same shape: sale id from the
        // route, report in the body, 204 on success.
        g.MapPost("/sales/{saleId}/fiscal/fail",
            async (Guid saleId, FailFiscalDeviceRequest r, FiscalDeviceService s, CancellationToken ct) =>
            {
                await s.FailAsync(saleId, r, ct);
                return Results.NoContent();
            });

        // ── Puntos de venta y cajas registradoras ──────────────────────────
        g.MapGet("/context",
            async (Guid? registerId, ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
                await s.GetContextAsync(await CurrentActorAsync(u, a, ct), registerId, ct));

        // Uses PUT because it sets the register tied to the current device rather than creating a
        // resource. Whatever DeviceRegisterService.ChooseAsync returns becomes the response.
        g.MapPut("/registers/device",
            async (ChooseDeviceRegisterRequest r, ClaimsPrincipal u, ActorResolver a, DeviceRegisterService s, CancellationToken ct) =>
                await s.ChooseAsync(await CurrentActorAsync(u, a, ct), r, ct));

        // ── Caja (arqueos Z) ───────────────────────────────────────────────
        g.MapPost("/cash/sessions",
            async (OpenSessionRequest r, ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
                await s.OpenAsync(await CurrentActorAsync(u, a, ct), r, ct));

        // When the query string has no take, 100 is passed. No clamping happens here, so any range
        // check belongs to GetSessionsAsync.
        g.MapGet("/cash/sessions",
            async (int? take, ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
                await s.GetSessionsAsync(await CurrentActorAsync(u, a, ct), take ?? 100, ct));

        // The session id comes from the route and the movement data from the body. Checks that the
        // session is open and belongs to the actor are left to CashService.
        g.MapPost("/cash/sessions/{id}/movements",
            async (Guid id, CashMovementRequest r, ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
                await s.AddMovementAsync(await CurrentActorAsync(u, a, ct), id, r, ct));

        // The body type is nullable, so a POST with no body still binds and reaches
        // OpenDrawerToCountAsync with r as null. The reply is always 204 when the call completes.
        g.MapPost("/cash/sessions/{id}/open-drawer",
            async (Guid id, OpenDrawerRequest? r, ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
            {
                await s.OpenDrawerToCountAsync(await CurrentActorAsync(u, a, ct), id, r, ct);
                return Results.NoContent();
            });

        // Read-only list of the movements recorded on one session.
        g.MapGet("/cash/sessions/{id}/movements",
            async (Guid id, ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
                await s.GetMovementsAsync(await CurrentActorAsync(u, a, ct), id, ct));

        // ── Conceptos de movimiento de caja ──
        g.MapGet("/cash/concepts",
            async (ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
                await s.GetActiveConceptsAsync(await CurrentActorAsync(u, a, ct), ct));

        // Calls GetConceptsAsync, where /cash/concepts calls GetActiveConceptsAsync. The two lists
        // can therefore differ.
        g.MapGet("/cash/concepts/all",
            async (ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
                await s.GetConceptsAsync(await CurrentActorAsync(u, a, ct), ct));

        // Passing null as the id tells SaveConceptAsync to create a new concept. The PUT below
        // reuses the same method with an existing id.
        g.MapPost("/cash/concepts",
            async (SaveCashConceptRequest r, ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
                await s.SaveConceptAsync(await CurrentActorAsync(u, a, ct), null, r, ct));

        // The :guid constraint means a non-GUID segment never matches this route. For example, PUT
        // /cash/concepts/all cannot reach this handler.
        g.MapPut("/cash/concepts/{id:guid}",
            async (Guid id, SaveCashConceptRequest r, ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
                await s.SaveConceptAsync(await CurrentActorAsync(u, a, ct), id, r, ct));

        // Both the session id and the movement id come from the route, and the request body
        // carries the void details.
        g.MapPost("/cash/sessions/{id}/movements/{movementId}/void",
            async (Guid id, Guid movementId, VoidCashMovementRequest r, ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
                await s.VoidMovementAsync(await CurrentActorAsync(u, a, ct), id, movementId, r, ct));

        // One call returns status for the registers visible to the actor, with no register id in
        // the route.
        g.MapGet("/cash/registers/status",
            async (ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
                await s.GetRegisterStatusAsync(await CurrentActorAsync(u, a, ct), ct));

        // Consulta de arqueos con filtros (fechas, caja, estado, diferencias, turno de cierre).
        g.MapGet("/cash/sessions/query",
            async (DateOnly? from, DateOnly? to, Guid? registerId, bool? open, bool? onlyDifferences,
                    string? user, int? take, Guid? branchId, ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
                await s.QuerySessionsAsync(await CurrentActorAsync(u, a, ct),
                    new CashSessionsQuery(from, to, registerId, open, onlyDifferences ?? false, user, take ?? 300, branchId), ct));

        // Returns data for the session report. The two print routes below produce the printable
        // forms through PrintService instead.
        g.MapGet("/cash/sessions/{id}/report",
            async (Guid id, ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
                await s.ReportAsync(await CurrentActorAsync(u, a, ct), id, ct));

        // Closing takes the counted amounts in the body. The arqueo result is whatever CloseAsync
        // returns.
        g.MapPost("/cash/sessions/{id}/close",
            async (Guid id, CloseSessionRequest r, ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
                await s.CloseAsync(await CurrentActorAsync(u, a, ct), id, r, ct));

        // Same actor resolution as the other cash routes, but served by PrintService.
        g.MapGet("/cash/sessions/{id}/print/report",
            async (Guid id, ClaimsPrincipal u, ActorResolver a, PrintService s, CancellationToken ct) =>
                await s.CashReportAsync(await CurrentActorAsync(u, a, ct), id, ct));

        // Print variant for the count, handled by PrintService.CashCountAsync.
        g.MapGet("/cash/sessions/{id}/print/count",
            async (Guid id, ClaimsPrincipal u, ActorResolver a, PrintService s, CancellationToken ct) =>
                await s.CashCountAsync(await CurrentActorAsync(u, a, ct), id, ct));

        // ── Tickets ────────────────────────────────────────────────────────
        // asInvoice: el panel de tickets de hoy muestra la serie de facturas
        // cuando se está en el lateral "Factura".
        g.MapGet("/registers/{registerId}/current",
            async (Guid registerId, bool? electronic, bool? asInvoice, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
                await s.PeekSaleNumberAsync(await CurrentActorAsync(u, a, ct), registerId, electronic ?? false, asInvoice ?? false, ct));

        // A GET that delegates to GetOrCreateDraftAsync, so whether a draft is created is decided
        // by PosService.
        g.MapGet("/registers/{registerId}/sale",
            async (Guid registerId, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
                await s.GetOrCreateDraftAsync(await CurrentActorAsync(u, a, ct), registerId, ct));

        // Adds an item to the sale given by the route id. The sale's state rules are enforced in
        // PosService.
        g.MapPost("/sales/{id}/lines",
            async (Guid id, AddItemRequest r, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
                await s.AddItemAsync(await CurrentActorAsync(u, a, ct), id, r, ct));

        // The line is addressed by both the sale id and the line id.
        g.MapPut("/sales/{id}/lines/{lineId}",
            async (Guid id, Guid lineId, UpdateLineRequest r, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
                await s.UpdateLineAsync(await CurrentActorAsync(u, a, ct), id, lineId, r, ct));

        // authorizationId is an optional query value and is forwarded as null when absent. For
        // example, DELETE /sales/{id}/lines/{lineId} with no query string passes null.
        g.MapDelete("/sales/{id}/lines/{lineId}",
            async (Guid id, Guid lineId, Guid? authorizationId, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
                await s.RemoveLineAsync(await CurrentActorAsync(u, a, ct), id, lineId, authorizationId, ct));

        // Sets a discount on the whole sale rather than on a line.
        g.MapPut("/sales/{id}/discount",
            async (Guid id, TotalDiscountRequest r, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
                await s.SetTotalDiscountAsync(await CurrentActorAsync(u, a, ct), id, r, ct));

        // Only the Code field of the request body is forwarded to SetCouponAsync.
        g.MapPut("/sales/{id}/coupon",
            async (Guid id, ApplyCouponRequest r, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
                await s.SetCouponAsync(await CurrentActorAsync(u, a, ct), id, r.Code, ct));

        // ── Descuentos por precio / cantidad ──
        g.MapGet("/price-rules",
            (RestaurantAdminService s, CancellationToken ct) => s.GetPriceRulesAsync(ct));

        // Unlike the listing above, which calls GetPriceRulesAsync with no actor, saving resolves
        // the actor first. A null id means create.
        g.MapPost("/price-rules",
            async (SavePriceRuleRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
                await s.SavePriceRuleAsync(await CurrentActorAsync(u, a, ct), null, r, ct));

        g.MapPut("/price-rules/{id:guid}",
            async (Guid id, SavePriceRuleRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
                await s.SavePriceRuleAsync(await CurrentActorAsync(u, a, ct), id, r, ct));

        // ── Cupones ──
        g.MapGet("/coupons",
            async (ClaimsPrincipal u, ActorResolver a, CouponService s, CancellationToken ct) =>
                await s.GetAsync(await CurrentActorAsync(u, a, ct), ct));

        // Coupon creation: a null id goes to CouponService.SaveAsync, and the PUT below passes the
        // route id.
        g.MapPost("/coupons",
            async (SaveCouponRequest r, ClaimsPrincipal u, ActorResolver a, CouponService s, CancellationToken ct) =>
                await s.SaveAsync(await CurrentActorAsync(u, a, ct), null, r, ct));

        // Same service method as the POST, with the id taken from the route.
        g.MapPut("/coupons/{id:guid}",
            async (Guid id, SaveCouponRequest r, ClaimsPrincipal u, ActorResolver a, CouponService s, CancellationToken ct) =>
                await s.SaveAsync(await CurrentActorAsync(u, a, ct), id, r, ct));

        // ── Vendedores y objetivos ──
        g.MapGet("/sellers",
            async (ClaimsPrincipal u, ActorResolver a, SellerService s, CancellationToken ct) =>
                await s.GetAsync(await CurrentActorAsync(u, a, ct), ct));

        // A null id creates a seller; the PUT below updates by id.
        g.MapPost("/sellers",
            async (SaveSellerRequest r, ClaimsPrincipal u, ActorResolver a, SellerService s, CancellationToken ct) =>
                await s.SaveAsync(await CurrentActorAsync(u, a, ct), null, r, ct));

        // Update path for sellers through the same SaveAsync.
        g.MapPut("/sellers/{id:guid}",
            async (Guid id, SaveSellerRequest r, ClaimsPrincipal u, ActorResolver a, SellerService s, CancellationToken ct) =>
                await s.SaveAsync(await CurrentActorAsync(u, a, ct), id, r, ct));

        // year and month are non-nullable, so a request that omits either fails parameter binding
        // with 400 before the service runs.
        g.MapGet("/seller-goals",
            async (int year, int month, ClaimsPrincipal u, ActorResolver a, SellerService s, CancellationToken ct) =>
                await s.GetGoalsAsync(await CurrentActorAsync(u, a, ct), year, month, ct));

        // Goals are saved in one batch from the body, with no id in the route.
        g.MapPut("/seller-goals",
            async (SaveSellerGoalsRequest r, ClaimsPrincipal u, ActorResolver a, SellerService s, CancellationToken ct) =>
                await s.SaveGoalsAsync(await CurrentActorAsync(u, a, ct), r, ct));

        // ── Divisas y tipos de cambio ──
        g.MapGet("/currencies",
            async (ClaimsPrincipal u, ActorResolver a, ExchangeRateService s, CancellationToken ct) =>
                await s.GetAsync(await CurrentActorAsync(u, a, ct), ct));

        // Currency creation with a null id through SaveCurrencyAsync.
        g.MapPost("/currencies",
            async (SaveCurrencyRequest r, ClaimsPrincipal u, ActorResolver a, ExchangeRateService s, CancellationToken ct) =>
                await s.SaveCurrencyAsync(await CurrentActorAsync(u, a, ct), null, r, ct));

        // The :guid constraint keeps this route from catching /currencies/settings, because
        // "settings" is not a GUID.
        g.MapPut("/currencies/{id:guid}",
            async (Guid id, SaveCurrencyRequest r, ClaimsPrincipal u, ActorResolver a, ExchangeRateService s, CancellationToken ct) =>
                await s.SaveCurrencyAsync(await CurrentActorAsync(u, a, ct), id, r, ct));

        // Saves currency-wide settings from the body DTO.
        g.MapPut("/currencies/settings",
            async (CurrencySettingsDto r, ClaimsPrincipal u, ActorResolver a, ExchangeRateService s, CancellationToken ct) =>
                await s.SaveSettingsAsync(await CurrentActorAsync(u, a, ct), r, ct));

        // Rate-type creation with a null id; the PUT below updates by route id.
        g.MapPost("/exchange-rate-types",
            async (SaveExchangeRateTypeRequest r, ClaimsPrincipal u, ActorResolver a, ExchangeRateService s, CancellationToken ct) =>
                await s.SaveRateTypeAsync(await CurrentActorAsync(u, a, ct), null, r, ct));

        // Update path for a rate type.
        g.MapPut("/exchange-rate-types/{id:guid}",
            async (Guid id, SaveExchangeRateTypeRequest r, ClaimsPrincipal u, ActorResolver a, ExchangeRateService s, CancellationToken ct) =>
                await s.SaveRateTypeAsync(await CurrentActorAsync(u, a, ct), id, r, ct));

        // Sets a rate from the body alone; the rate type is not taken from the route.
        g.MapPost("/exchange-rates",
            async (SetExchangeRateRequest r, ClaimsPrincipal u, ActorResolver a, ExchangeRateService s, CancellationToken ct) =>
                await s.SetRateAsync(await CurrentActorAsync(u, a, ct), r, ct));

        // Returns the rate history for one rate type.
        g.MapGet("/exchange-rate-types/{id:guid}/rates",
            async (Guid id, ClaimsPrincipal u, ActorResolver a, ExchangeRateService s, CancellationToken ct) =>
                await s.HistoryAsync(await CurrentActorAsync(u, a, ct), id, ct));

        // Propuesta del día anterior (TCC/TCV): aprobar la aplica, rechazar conserva el valor.
        g.MapPost("/currencies/{id:guid}/proposal/approve",
            async (Guid id, ClaimsPrincipal u, ActorResolver a, ExchangeRateService s, CancellationToken ct) =>
                await s.ResolveProposalAsync(await CurrentActorAsync(u, a, ct), id, true, ct));

        // Same ResolveProposalAsync call as approve, with false as the flag.
        g.MapPost("/currencies/{id:guid}/proposal/reject",
            async (Guid id, ClaimsPrincipal u, ActorResolver a, ExchangeRateService s, CancellationToken ct) =>
                await s.ResolveProposalAsync(await CurrentActorAsync(u, a, ct), id, false, ct));

        // Divisas y tipos de cambio para el punto de venta (ficha 4).
        g.MapGet("/pos/rates",
            async (ClaimsPrincipal u, ActorResolver a, ExchangeRateService s, CancellationToken ct) =>
                await s.PosRatesAsync(await CurrentActorAsync(u, a, ct), ct));

        // Returns the root builder, not the group g.
        return app;
    }
}
