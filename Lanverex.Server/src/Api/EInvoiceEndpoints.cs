/*
 * Registers the electronic-invoicing HTTP API under api/v1/einvoice. Each handler is a thin
 * adapter: minimal APIs bind route, query and body values, and the handler passes them straight to
 * FiscalService. User-scoped and mutating calls first turn the ClaimsPrincipal into an Actor
 * through ActorResolver. Some routes add a permission or selling-license requirement on top of the
 * group's authorization. Service results are returned as-is, except where a handler builds an
 * explicit result.
 */
using System.Security.Claims;
using Lanverex.Application;
using Lanverex.Application.Fiscal;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.Api;

public static class EInvoiceEndpoints
{
    public static IEndpointRouteBuilder MapEInvoiceApi(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization on the group applies to every route mapped below, so
        // unauthenticated requests are rejected before any handler runs.
        var group = app.MapGroup("api/v1/einvoice").RequireAuthorization();

        // registerId is an optional query value, and null is passed to the service unchanged.
        group.MapGet("status", (Guid? registerId, FiscalService s, CancellationToken ct) => s.GetStatusAsync(registerId, ct))
            .RequirePermission(Access.Reference);
        group.MapGet("settings", async (ClaimsPrincipal u, ActorResolver a, FiscalService s, CancellationToken ct) =>
            await s.GetSettingsAsync(await ResolveAsync(u, a, ct), ct));
        group.MapPut("settings", async (SaveEInvoiceSettingsRequest r, ClaimsPrincipal u, ActorResolver a, FiscalService s, CancellationToken ct) =>
            await s.SaveSettingsAsync(await ResolveAsync(u, a, ct), r, ct));
        group.MapPost("settings/test", async (ClaimsPrincipal u, ActorResolver a, FiscalService s, CancellationToken ct) =>
            await s.TestConnectionAsync(await ResolveAsync(u, a, ct), ct));
        // sendToDian is not in the route template, so it binds from the query string; as a
        // non-nullable bool, a missing value fails binding with a 400.
        group.MapPut("registers/{id:guid}/default", async (
            Guid id, bool sendToDian, ClaimsPrincipal u, ActorResolver a, FiscalService s, CancellationToken ct) =>
        {
            await s.SetRegisterDefaultAsync(await ResolveAsync(u, a, ct), id, sendToDian, ct);
            // Answers 204 because the service call yields nothing to return.
            return Results.NoContent();
        });

        group.MapGet("ranges", (FiscalService s, CancellationToken ct) => s.GetRangesAsync(ct))
            .RequirePermission(Access.EInvoiceRead);
        group.MapGet("ranges/provider", async (ClaimsPrincipal u, ActorResolver a, FiscalService s, CancellationToken ct) =>
            await s.GetProviderResolutionsAsync(await ResolveAsync(u, a, ct), ct));
        // POST passes null as the range id, while the PUT below passes the route id, so one
        // service method handles both.
        group.MapPost("ranges", async (SaveNumberingRangeRequest r, ClaimsPrincipal u, ActorResolver a, FiscalService s, CancellationToken ct) =>
            await s.SaveRangeAsync(await ResolveAsync(u, a, ct), null, r, ct));
        group.MapPut("ranges/{id:guid}", async (Guid id, SaveNumberingRangeRequest r, ClaimsPrincipal u, ActorResolver a, FiscalService s, CancellationToken ct) =>
            await s.SaveRangeAsync(await ResolveAsync(u, a, ct), id, r, ct));

        // AsParameters binds the properties of ElectronicDocumentsQuery individually from the
        // request, such as query-string filters.
        group.MapGet("documents", ([AsParameters] ElectronicDocumentsQuery q, FiscalService s, CancellationToken ct) => s.GetDocumentsAsync(q, ct))
            .RequirePermission(Access.EInvoiceRead);
        // A non-null document returns 200 with it, and a null one returns 204, so a sale with no
        // electronic document is not treated as an error.
        group.MapGet("sales/{saleId:guid}", async (Guid saleId, FiscalService s, CancellationToken ct) =>
            await s.GetForSaleAsync(saleId, ct) is { } doc ? Results.Ok(doc) : Results.NoContent())
            .RequirePermission(Access.SalesRead);
        // The body is nullable, so a retry may be posted without customer input.
        group.MapPost("documents/{id:guid}/retry", async (Guid id, EInvoiceCustomerInput? r, ClaimsPrincipal u, ActorResolver a, FiscalService s, CancellationToken ct) =>
            await s.RetryAsync(await ResolveAsync(u, a, ct), id, r, ct));
        // The permission is given as a string literal here rather than an Access constant.
        group.MapGet("documents/{id:guid}/renumber", (Guid id, FiscalService s, CancellationToken ct) =>
            s.GetRenumberInfoAsync(id, ct))
            .RequirePermission("einvoice.manage");
        group.MapPost("documents/{id:guid}/renumber", async (Guid id, RenumberEInvoiceRequest r, ClaimsPrincipal u, ActorResolver a, FiscalService s, CancellationToken ct) =>
            await s.RenumberAsync(await ResolveAsync(u, a, ct), id, r, ct));
        // Besides authorization, converting a sale to an invoice also requires a selling license.
        group.MapPost("sales/{saleId:guid}/invoice", async (Guid saleId, ConvertToInvoiceRequest r, ClaimsPrincipal u, ActorResolver a, FiscalService s, CancellationToken ct) =>
            await s.ConvertToInvoiceAsync(await ResolveAsync(u, a, ct), saleId, r, ct)).RequireSellingLicense();
        // email comes from the query string and may be null; it is forwarded as-is.
        group.MapPost("documents/{id:guid}/email", async (Guid id, string? email, ClaimsPrincipal u, ActorResolver a, FiscalService s, CancellationToken ct) =>
            await s.EmailAsync(await ResolveAsync(u, a, ct), id, email, ct));
        group.MapGet("sales/{saleId:guid}/email", async (Guid saleId, ClaimsPrincipal u, ActorResolver a, FiscalService s, CancellationToken ct) =>
            await s.GetSaleEmailAsync(await ResolveAsync(u, a, ct), saleId, ct)).RequirePermission(Access.SalesRead);
        group.MapPost("sales/{saleId:guid}/email", async (Guid saleId, ResendSaleEmailRequest r, ClaimsPrincipal u, ActorResolver a, FiscalService s, CancellationToken ct) =>
            await s.ResendSaleEmailAsync(await ResolveAsync(u, a, ct), saleId, r, ct));
        group.MapGet("documents/{id:guid}/exchanges", (Guid id, FiscalService s, CancellationToken ct) =>
            s.ExchangesAsync(id, ct))
            .RequirePermission("einvoice.manage");
        group.MapGet("documents/{id:guid}/xml", async (Guid id, FiscalService s, CancellationToken ct) =>
        {
            var xml = await s.DownloadXmlAsync(id, ct);
            // The N format writes the id as 32 hex digits without hyphens, giving a download name
            // like documento-0123456789abcdef0123456789abcdef.xml.
            return Results.File(xml, "application/xml", $"documento-{id:N}.xml");
        })
            .RequirePermission(Access.EInvoiceRead);

        // Returns the original builder rather than the group, so callers can keep chaining
        // top-level mappings.
        return app;
    }

    /// <summary>
    /// Shared by the handlers above so every actor lookup goes through one place with the request's
    /// cancellation token.
    /// </summary>
    internal static Task<Actor> ResolveAsync(ClaimsPrincipal user, ActorResolver actors, CancellationToken ct)
        => actors.ResolveAsync(user, ct);
}
