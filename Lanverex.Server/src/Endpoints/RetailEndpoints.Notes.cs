/*
 * Registers the retail HTTP API as minimal-API routes in two groups, and both groups require the
 * same retail-notes permission policy. Each handler reads the caller's branch from the claims and
 * awaits the tenant country through ActorResolver, then passes both, with any route or body
 * values, to RetailNoteService, WithholdingVoucherService or FreeFormService. Services that can
 * return nothing are mapped to 404 when the result is null and to 200 otherwise. Create and
 * next-number results are wrapped in Ok, and list and report results are returned as is, so
 * ASP.NET serializes them as JSON.
 */
using System.Security.Claims;
using Lanverex.Application.Printing;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Microsoft.AspNetCore.Mvc;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Static, so it only holds the extension method that wires the routes.
/// </summary>
public static class RetailEndpoints
{
    /// <summary>
    /// Extension on the route builder. It returns the same builder so the call can be chained with
    /// other mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapRetailEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // The policy name is the shared permission prefix followed by the permission key, so a
        // caller without that permission is rejected before any handler below runs.
        var retail = endpoints.MapGroup("/api/retail").RequireAuthorization(
            AuthorizationOptions.PermissionPolicyPrefix + PermissionCatalog.RetailNotesOperate
        );
        // Lists notes for one warehouse. The cash register and the date bounds are optional query
        // values and are passed through as null when absent. The kind string is parsed
        // case-insensitively, so "invoice" and "INVOICE" give the same enum value, and a name that
        // matches no member makes Enum.Parse throw.
        retail.MapGet("/notes", async (
            Guid warehouseId,
            Guid? cashRegisterId,
            string kind,
            DateOnly? from,
            DateOnly? to,
            ClaimsPrincipal user,
            ActorResolver actors,
            RetailNoteService notes,
            CancellationToken ct) =>
            await notes.GetNotesAsync(
                new RetailNoteFilter(
                    warehouseId,
                    cashRegisterId,
                    Enum.Parse<RetailNoteKind>(kind, ignoreCase: true),
                    from,
                    to),
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct));

        // The guid route constraint means a non-guid id never reaches this handler. A note that
        // the service does not find for this branch and country comes back as 404.
        retail.MapGet("/notes/{id:guid}", async (
            Guid id,
            ClaimsPrincipal user,
            ActorResolver actors,
            RetailNoteService notes,
            CancellationToken ct) =>
            await notes.GetNoteAsync(
                id,
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct) is { } note
                ? Results.Ok(note)
                : Results.NotFound());

        // The kind comes from the first path segment and is parsed like the list filter. The
        // document number and customer tax id come from the JSON body, and a null lookup result
        // becomes 404.
        retail.MapPost("/{kind}/lookup", async (
            string kind,
            LookupRetailDocumentRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            RetailNoteService notes,
            CancellationToken ct) =>
            await notes.LookupDocumentAsync(
                Enum.Parse<RetailNoteKind>(kind, ignoreCase: true),
                request.DocumentNumber,
                request.CustomerTaxId,
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct)
                is { } document
                ? Results.Ok(document)
                : Results.NotFound());

        // Creation has no not-found case, so the service result is always wrapped in 200.
        retail.MapPost("/invoices", async (
            SaveInvoiceRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            RetailNoteService notes,
            CancellationToken ct) =>
            Results.Ok(await notes.CreateInvoiceAsync(
                request,
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct)));

        // The update passes the route id apart from the body. A null result from the service, such
        // as an id it does not find in scope, is returned as 404.
        retail.MapPut("/invoices/{id:guid}", async (
            Guid id,
            SaveInvoiceRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            RetailNoteService notes,
            CancellationToken ct) => await notes.UpdateInvoiceAsync(
                id,
                request,
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct) is { } invoice
                ? Results.Ok(invoice)
                : Results.NotFound());

        // Adds a settlement to an existing invoice and returns the invoice the service gives back,
        // or 404 when it returns null.
        retail.MapPost("/invoices/{id:guid}/settlement", async (
            Guid id,
            SaveSettlementRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            RetailNoteService notes,
            CancellationToken ct) => await notes.AddSettlementAsync(
                id,
                request,
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct) is { } invoice
                ? Results.Ok(invoice)
                : Results.NotFound());

        // Same shape as invoice creation, with a credit-note request.
        retail.MapPost("/credit-notes", async (
            SaveCreditNoteRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            RetailNoteService notes,
            CancellationToken ct) =>
            Results.Ok(await notes.CreateCreditNoteAsync(
                request,
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct)));

        // Same null-to-404 mapping as the invoice update.
        retail.MapPut("/credit-notes/{id:guid}", async (
            Guid id,
            SaveCreditNoteRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            RetailNoteService notes,
            CancellationToken ct) => await notes.UpdateCreditNoteAsync(
                id,
                request,
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct) is { } creditNote
                ? Results.Ok(creditNote)
                : Results.NotFound());

        // Same shape as invoice creation, with a debit-note request.
        retail.MapPost("/debit-notes", async (
            SaveDebitNoteRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            RetailNoteService notes,
            CancellationToken ct) =>
            Results.Ok(await notes.CreateDebitNoteAsync(
                request,
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct)));

        // Same null-to-404 mapping as the other note updates.
        retail.MapPut("/debit-notes/{id:guid}", async (
            Guid id,
            SaveDebitNoteRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            RetailNoteService notes,
            CancellationToken ct) => await notes.UpdateDebitNoteAsync(
                id,
                request,
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct) is { } debitNote
                ? Results.Ok(debitNote)
                : Results.NotFound());

        // Unlike the note handlers, voucher writes also pass the caller's username from the claims
        // to the service.
        retail.MapPost("/retentions", async (
            SaveWithholdingVoucherRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            WithholdingVoucherService vouchers,
            CancellationToken ct) =>
            Results.Ok(await vouchers.CreateAsync(
                request,
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ActorResolver.Username(user),
                ct)));

        // Passes the username like creation does, and maps a null result to 404.
        retail.MapPut("/retentions/{id:guid}", async (
            Guid id,
            SaveWithholdingVoucherRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            WithholdingVoucherService vouchers,
            CancellationToken ct) => await vouchers.UpdateAsync(
                id,
                request,
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ActorResolver.Username(user),
                ct) is { } voucher
                ? Results.Ok(voucher)
                : Results.NotFound());

        // The kind binds straight to the voucher-type enum. The from and to dates are
        // non-nullable, so minimal-API binding rejects a request that lacks either before the
        // service runs.
        retail.MapGet("/retentions/report", async (
            WithholdingVoucherType kind,
            DateOnly from,
            DateOnly to,
            ClaimsPrincipal user,
            ActorResolver actors,
            WithholdingVoucherService vouchers,
            CancellationToken ct) => await vouchers.GenerateReportAsync(
                kind,
                from,
                to,
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct));

        // A second group under a different base path, guarded by the same permission policy as the
        // retail group.
        var freeform = endpoints.MapGroup("/api/sri/control-numbers").RequireAuthorization(
            AuthorizationOptions.PermissionPolicyPrefix + PermissionCatalog.RetailNotesOperate
        );
        // Returns the branch and country's control-number ranges exactly as the service produces
        // them.
        freeform.MapGet("/", async (
            ClaimsPrincipal user,
            ActorResolver actors,
            FreeFormService service,
            CancellationToken ct) =>
            await service.GetRangesAsync(
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct));

        // The POST passes the body unchanged, so any Id in the body reaches the service as sent.
        freeform.MapPost("/", async (
            SaveControlNumberRangeRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            FreeFormService service,
            CancellationToken ct) =>
            await service.SaveRangeAsync(
                request,
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct));

        // The with expression copies the request and replaces its Id with the route id. The route
        // id wins over any Id in the body, and both writes share one service method.
        freeform.MapPut("/{id:guid}", async (
            Guid id,
            SaveControlNumberRangeRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            FreeFormService service,
            CancellationToken ct) => await service.SaveRangeAsync(
                request with { Id = id },
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct));

        // Maps a null reset result to 404, as the note updates do.
        freeform.MapPost("/{id:guid}/reset", async (
            Guid id,
            ClaimsPrincipal user,
            ActorResolver actors,
            FreeFormService service,
            CancellationToken ct) => await service.ResetRangeAsync(
                id,
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct) is { } range
                ? Results.Ok(range)
                : Results.NotFound());

        // Takes no body and needs only the caller's branch and country. The service result is
        // wrapped in 200.
        freeform.MapPost("/next", async (
            ClaimsPrincipal user,
            ActorResolver actors,
            FreeFormService service,
            CancellationToken ct) =>
            Results.Ok(await service.NextControlNumberAsync(
                ActorResolver.BranchId(user),
                await ActorResolver.TenantCountryIdAsync(actors, user, ct),
                ct)));

        // Returns the builder it was given so further mappings can follow.
        return endpoints;
    }
}
