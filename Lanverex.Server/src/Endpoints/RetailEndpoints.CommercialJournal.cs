/*
 * Maps the retail HTTP routes onto CommercialService and InventoryOpsService: the receipt journal,
 * quotes, layaways with per-stage counts, and serial search. Each query route passes its optional
 * filters straight through, but turns a missing openOnly into false and a missing take into 2000.
 * Reads need only an authenticated user, while saving quotes needs the "Sales" policy and serial
 * search needs "Admin".
 */
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class RetailEndpoints
{
    /// <summary>
    /// Extension method called on the app at startup, so that these routes join the app's endpoint
    /// routing.
    /// </summary>
    public static void MapLanverexRetailEndpoints(this WebApplication app)
    {
        // ── Commercial / comprobantes journal ────────────────────────────────
        app.MapGet("/v1/retail/commercial", async (
            bool? openOnly, string? search, QuoteType? type, DateOnly? from, DateOnly? to, int? take,
            CommercialService s, CancellationToken ct)
            => await s.QueryReceiptJournalAsync(
                openOnly ?? false, search, type, from, to, take ?? 2000, ct)).RequireAuthorization();

        // ── Quotes & mesa libre ───────────────────────────────────────────────
        app.MapGet("/v1/retail/commercial/quotes", async (
            bool? openOnly, string? search, QuoteType? type, DateOnly? from, DateOnly? to, int? take,
            CommercialService s, CancellationToken ct)
            => await s.QueryQuotesAsync(
                openOnly ?? false, search, type, from, to, take ?? 2000, ct)).RequireAuthorization();

        // ActorResolver is applied twice, once to the whole request to get the acting user and
        // once to AssignedTo. The record `with` expression gives the service a copy carrying the
        // resolved assignee and leaves r itself unchanged.
        app.MapPut("/v1/retail/commercial/quotes", async (
            Contracts.SaveQuoteSheetRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
            CommercialService s, CancellationToken ct)
            => await s.SaveQuoteSheetAsync(a.Resolve(r, u), r with { AssignedTo = a.Resolve(r.AssignedTo, u) }, ct)).RequireAuthorization("Sales");

        // ── Layaways ──────────────────────────────────────────────────────────
        app.MapGet("/v1/retail/layaway", async (
            bool? openOnly, string? search, LayawayStage? stage, DateOnly? from, DateOnly? to, int? take,
            CommercialService s, CancellationToken ct)
            => await s.QueryLayawaysAsync(
                openOnly ?? false, search, stage, from, to, take ?? 2000, ct)).RequireAuthorization();

        // Takes only search and the date range, with no stage, openOnly or take, so the counts
        // cover every stage within those filters.
        app.MapGet("/v1/retail/layaway/counts", async (
            string? search, DateOnly? from, DateOnly? to, CommercialService s, CancellationToken ct)
            => await s.CountLayawayStagesAsync(search, from, to, ct)).RequireAuthorization();

        // ── Inventory audit ───────────────────────────────────────────────────
        app.MapGet("/v1/retail/inventory/serials", async (
            string serial, Guid? productId, System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
            InventoryOpsService s, CancellationToken ct)
            => await s.SearchSerialsAsync(serial, productId, ct)).RequireAuthorization("Admin");
    }
}
