/*
 * Registers the HTTP routes for point-of-sale drafts, sales, returns, reprints, reports, product
 * reports, exports and business settings onto a caller-supplied route group. Nearly every handler
 * passes the caller's ClaimsPrincipal and ActorResolver to eid, awaits it, and hands that value to
 * the matching service as its first argument together with the request's cancellation token. Sale
 * by id, sale by number and reading settings skip eid. Checkout and return go further: after the
 * service call they push the new document ids to DigitalPrinterService, then to FiscalService when
 * needed, and reload the sale. The four Map methods are independent, and each must be called for
 * its routes to exist.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application;
using Lanverex.Application.Fiscal;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Infrastructure;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

/// <summary>
/// Venta y operación diaria: punto de venta, cobro, devoluciones, reimpresiones, reportes y ajustes.
/// </summary>
public static partial class RetailEndpoints
{
    /// <summary>
    /// Everything here sits under "/pos"; the {id:guid} and {lineId:guid} constraints mean a path
    /// segment that is not a GUID does not match these routes.
    /// </summary>
    public static void MapPosEndpoints(RouteGroupBuilder v)
    {
        var grp = v.MapGroup("/pos").WithTags("POS");
        // registerId is an optional query value and reaches GetForPosAsync as null when absent.
        grp.MapGet("/sellers", async (Guid? registerId, ClaimsPrincipal u, ActorResolver a, SellerService s, CancellationToken ct)
            => await s.GetForPosAsync(await eid(u, a, ct), registerId, ct));
        // ── Asignar cliente o lista de precios a un borrador ──
        grp.MapPut("/drafts/{id:guid}/customer", async (Guid id, SetCustomerRequest r, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.SetCustomerAsync(await eid(u, a, ct), id, r, ct));
        // Same shape as the customer route above, but the body is a SetPriceListRequest sent to
        // SetPriceListAsync.
        grp.MapPut("/drafts/{id:guid}/pricelist", async (Guid id, SetPriceListRequest r, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.SetPriceListAsync(await eid(u, a, ct), id, r, ct));
        // ── Listas de precios PDV ──
        grp.MapGet("/price-lists", async (Guid? registerId, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct)
            => await s.PosPriceListsAsync(await eid(u, a, ct), registerId, ct));
        grp.MapGet("/drafts/{id:guid}/lines/{lineId:guid}/list-prices", async (Guid id, Guid lineId, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct)
            => await s.LineListPricesAsync(await eid(u, a, ct), id, lineId, ct));
        // ── Ventas a cuenta (pospuesto) ──
        grp.MapPost("/drafts/{id:guid}/hold", async (Guid id, HoldRequest r, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.HoldAsync(await eid(u, a, ct), id, r, ct));
        // authorizationId is optional; when omitted, CancelAsync receives null.
        grp.MapPost("/drafts/{id:guid}/cancel", async (Guid id, Guid? authorizationId, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.CancelAsync(await eid(u, a, ct), id, authorizationId, ct));
        // registerId is a non-nullable Guid, so the request must supply it. TakeOverAsync takes
        // the token before the authorization id, so authorizationId is passed last.
        grp.MapPost("/drafts/{id:guid}/takeover", async (Guid id, Guid registerId, Guid? authorizationId, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.TakeOverAsync(await eid(u, a, ct), id, registerId, ct, authorizationId));
        // ── Ventas en espera: borradores abiertos ──
        grp.MapGet("/open-drafts", async (Guid id, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct)
            => await s.OpenDraftsAsync(await eid(u, a, ct), id, ct));
        // Takes no filter, so only the value from eid narrows the held drafts.
        grp.MapGet("/held", async (ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct)
            => await s.GetHeldAsync(await eid(u, a, ct), ct));
        // Like takeover, resume requires registerId but takes no authorization id.
        grp.MapPost("/drafts/{id:guid}/resume", async (Guid id, Guid registerId, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.ResumeAsync(await eid(u, a, ct), id, registerId, ct));
        // The order matters: checkout first, then digital transmission, then fiscal transmission,
        // then a fresh read of the sale.
        grp.MapPost("/drafts/{id:guid}/checkout", async (Guid id, CheckoutRequest r, ClaimsPrincipal u, ActorResolver a, PosService s, FiscalService fiscal, DigitalPrinterService digital, CancellationToken ct) =>
        {
            var sale = await s.CheckoutAsync(await eid(u, a, ct), id, r, ct);
            // Both ids go into the array, and ExchangeReturnId is included even when it is null.
            await digital.TransmitForSalesAsync([sale.Id, sale.ExchangeReturnId], ct);
            // Fiscal transmission is skipped only when the sale has no electronic kind and no
            // exchange return; a non-electronic sale with an exchange return still reaches
            // FiscalService.
            if (sale.ElectronicKind is null && sale.ExchangeReturnId is null) return sale;
            // The re-read below returns the sale as stored after transmission, not the DTO
            // returned by CheckoutAsync.
            await fiscal.TransmitForSalesAsync([sale.Id, sale.ExchangeReturnId], ct);
            // Devolver el SaleDto final (con la transmisión enriquecida)
            return await s.GetSaleAsync(sale.Id, ct);
        });
        // Returns 204 with no body once OpenDrawerAsync completes.
        grp.MapPost("/cash-drawer/open", async (OpenDrawerRequest r, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
        {
            await s.OpenDrawerAsync(await eid(u, a, ct), r, ct);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Sales listing, lookup, returns and reprints live under "/sales".
    /// </summary>
    public static void MapSalesEndpoints(RouteGroupBuilder v)
    {
        var grp = v.MapGroup("/sales").WithTags("Ventas");
        // Paging defaults to skip 0 and take 50, so a request with no query string gets the first
        // 50 matches; every other filter passes through as null when absent.
        grp.MapGet("", async (DateOnly? from, DateOnly? to, string? search, int? skip, int? take, SaleType? type, bool? electronic, EDocKind? kind, Guid? registerId, string? cashier, Guid? branchId, Guid? sellerId, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.QuerySalesAsync(await eid(u, a, ct), new SalesQuery(from, to, search, skip ?? 0, take ?? 50, type, electronic, kind, registerId, cashier, branchId, sellerId), ct));
        // Unlike most routes, these two lookups do not call eid and pass no actor to the service.
        grp.MapGet("/{id:guid}", (Guid id, PosService s, CancellationToken ct) => s.GetSaleAsync(id, ct));
        grp.MapGet("/by-number/{number}", (string number, PosService s, CancellationToken ct) => s.GetSaleByNumberAsync(number, ct));
        // Mirrors checkout for a single document: digital always, fiscal only when the return
        // carries an ElectronicKind.
        grp.MapPost("/return", async (ReturnRequest r, ClaimsPrincipal u, ActorResolver a, PosService s, FiscalService fiscal, DigitalPrinterService digital, CancellationToken ct) =>
        {
            var ret = await s.ReturnAsync(await eid(u, a, ct), r, ct);
            // Las notas de crédito se transmiten automáticamente
            await digital.TransmitForSalesAsync([ret.Id], ct);
            // A return without an electronic kind is answered with the DTO from ReturnAsync,
            // without a re-read.
            if (ret.ElectronicKind is null) return ret;
            await fiscal.TransmitForSalesAsync([ret.Id], ct);
            return await s.GetSaleAsync(ret.Id, ct);
        });
        // RequireReprintAsync runs before the ticket is built, so if it throws no ticket is
        // produced; drawer defaults to false.
        grp.MapPost("/{id:guid}/reprint", async (Guid id, bool? drawer, Guid? authorizationId, ClaimsPrincipal u, ActorResolver a, PosService pos, PrintService s, CancellationToken ct) =>
        {
            // Requiere autorización "Factura reimpresión".
            await pos.RequireReprintAsync(await eid(u, a, ct), id, authorizationId, ct: ct);
            return await s.SaleTicketAsync(id, drawer ?? false, ct);
        });
    }

    /// <summary>
    /// Report and product-report routes, plus the export endpoint; from and to are non-nullable
    /// DateOnly values, so routes that take them need both.
    /// </summary>
    public static void MapReportEndpoints(RouteGroupBuilder v)
    {
        var grp = v.MapGroup("/reports").WithTags("Reportes");
        // grouping defaults to Day; the three optional ids are bundled into a SalesScope, each
        // left null when absent.
        grp.MapGet("/sales", async (DateOnly from, DateOnly to, SalesGrouping? grouping, Guid? branchId, Guid? registerId, Guid? sellerId, ClaimsPrincipal u, ActorResolver a, ReportService s, CancellationToken ct)
            => await s.SalesAsync(await eid(u, a, ct), from, to, grouping ?? SalesGrouping.Day, ct, new SalesScope(branchId, registerId, sellerId)));
        // electronic stays nullable and reaches TaxesAsync unchanged.
        grp.MapGet("/taxes", async (DateOnly from, DateOnly to, bool? electronic, ClaimsPrincipal u, ActorResolver a, ReportService s, CancellationToken ct)
            => await s.TaxesAsync(await eid(u, a, ct), from, to, electronic, ct));
        grp.MapGet("/dashboard", async (ClaimsPrincipal u, ActorResolver a, ReportService s, CancellationToken ct)
            => await s.DashboardAsync(await eid(u, a, ct), ct));

        // ── Reportes de productos ──
        var prod = v.MapGroup("/products/reports").WithTags("Productos");
        // top defaults to 50 and uses the same SalesScope filters as the sales report.
        prod.MapGet("/best-sellers", async (DateOnly from, DateOnly to, int? top, Guid? branchId, Guid? registerId, Guid? sellerId, ClaimsPrincipal u, ActorResolver a, ProductReportService s, CancellationToken ct)
            => await s.BestSellersAsync(await eid(u, a, ct), from, to, top ?? 50, ct, new SalesScope(branchId, registerId, sellerId)));
        prod.MapGet("/profit", async (DateOnly from, DateOnly to, Guid? branchId, Guid? registerId, Guid? sellerId, ClaimsPrincipal u, ActorResolver a, ProductReportService s, CancellationToken ct)
            => await s.ProfitAsync(await eid(u, a, ct), from, to, ct, new SalesScope(branchId, registerId, sellerId)));
        // days defaults to 60 when the query omits it.
        prod.MapGet("/rotation", async (int? days, ClaimsPrincipal u, ActorResolver a, ProductReportService s, CancellationToken ct)
            => await s.NoRotationAsync(await eid(u, a, ct), days ?? 60, ct));
        prod.MapGet("/dishes", async (DateOnly from, DateOnly to, ClaimsPrincipal u, ActorResolver a, ProductReportService s, CancellationToken ct)
            => await s.DishCostAsync(await eid(u, a, ct), from, to, ct));
        prod.MapGet("/liquor", async (DateOnly from, DateOnly to, ClaimsPrincipal u, ActorResolver a, ProductReportService s, CancellationToken ct)
            => await s.LiquorAsync(await eid(u, a, ct), from, to, ct));
        prod.MapGet("/kitchen", async (DateOnly from, DateOnly to, ClaimsPrincipal u, ActorResolver a, ProductReportService s, CancellationToken ct)
            => await s.KitchenTimesAsync(await eid(u, a, ct), from, to, ct));
        prod.MapGet("/recipe/{id:guid}", async (Guid id, ClaimsPrincipal u, ActorResolver a, ProductReportService s, CancellationToken ct)
            => await s.RecipeCostAsync(await eid(u, a, ct), id, ct));

        // Mapped on v itself rather than on the "/reports" group, so the path is v's prefix plus
        // "/exports"; the tag still lists it under reports.
        v.MapPost("/exports", async (ExportRequest r, ClaimsPrincipal u, ActorResolver a, ReportService s, CancellationToken ct) =>
        {
            // ExportAsync returns the bytes, media type and download name, which Results.File
            // sends as the file response.
            var (content, contentType, fileName) = await s.ExportAsync(await eid(u, a, ct), r, ct);
            return Results.File(content, contentType, fileName);
        }).WithTags("Reportes");
    }

    /// <summary>
    /// Settings has one resource at "/settings" with read and replace.
    /// </summary>
    public static void MapSettingsEndpoints(RouteGroupBuilder v)
    {
        var grp = v.MapGroup("/settings").WithTags("Ajustes");
        // Reading settings does not call eid, while saving passes its result to SaveAsync.
        grp.MapGet("", (SettingsService s, CancellationToken ct) => s.GetAsync(ct));
        grp.MapPut("", async (BusinessSettingsDto r, ClaimsPrincipal u, ActorResolver a, SettingsService s, CancellationToken ct) =>
            await s.SaveAsync(await eid(u, a, ct), r, ct));
    }
}
