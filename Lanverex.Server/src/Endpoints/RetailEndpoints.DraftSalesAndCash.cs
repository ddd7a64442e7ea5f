/*
 * Maps the retail HTTP API under /api: draft sales, document series and next numbers, sale lookup,
 * receipt and ticket rendering, digital documents, device registers, cash sessions and free-form
 * control number ranges. The routes are registered once, when this extension method runs at
 * startup, and are skipped entirely when configuration turns the retail flow off. They fall into
 * two route groups that share the /api prefix but require different authorization policies. Every
 * handler works out the caller from the claims principal through ActorResolver (a user id, or a
 * role for document series) and passes it to a service. Where a service can return null, the
 * handler turns that into an HTTP status.
 */
using Microsoft.EntityFrameworkCore;
using Lanverex.Application.Retail;
using Lanverex.Domain.Entities;
using Lanverex.Infrastructure.Data;
using Lanverex.Infrastructure.Models;
using Lanverex.Server.Auth;
using Lanverex.Server.LicenseFeatures;
using Lanverex.Contracts;

namespace Lanverex.Server.Endpoints;

public static class RetailEndpoints
{
    public static IEndpointRouteBuilder MapLanverexRetailEndpoints(this IEndpointRouteBuilder app)
    {
        // GetValue defaults to true, so a missing "Features:RetailFlow" key keeps the routes on;
        // only an explicit false turns them off. The value is read once, at mapping time, so a
        // later configuration change neither adds nor removes routes.
        if (!app.ServiceProvider.GetRequiredService<IConfiguration>().GetValue("Features:RetailFlow", true))
            return app;

        // Sale, document and printing routes require the CashierOrAbove policy. Register, cash and
        // free-form routes further down use a separate group with AdminOrCashier.
        var saleGroup = app.MapGroup("/api")
            .RequireAuthorization(AppPolicies.CashierOrAbove);

        saleGroup.MapGet("/session/context", async (System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, SaleService sales, CancellationToken ct) =>
        {
            var cashierId = actors.GetUserId(user);
            return Results.Ok(await sales.GetSessionContextAsync(cashierId, ct));
        });

        // When there is no active draft the service returns null, and the client gets 204 No
        // Content instead of 404, so an empty till is not reported as an error.
        saleGroup.MapGet("/draft-sale/active", async (System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, SaleService sales, CancellationToken ct) =>
        {
            var cashierId = actors.GetUserId(user);
            var draft = await sales.GetActiveDraftAsync(cashierId, ct);
            return draft is null ? Results.NoContent() : Results.Ok(draft);
        });
        saleGroup.MapPost("/draft-sale/new", async (System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, SaleService sales, CancellationToken ct) =>
        {
            var cashierId = actors.GetUserId(user);
            return Results.Ok(await sales.StartNewActiveDraftAsync(cashierId, ct));
        });
        // The with-expression replaces any CashierId sent in the body with the id taken from the
        // caller's claims, so a draft is always saved under the authenticated user.
        saleGroup.MapPost("/draft-sale", async (SaveDraftRequest request, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, SaleService sales, CancellationToken ct) =>
        {
            var saved = await sales.SaveDraftAsync(request with { CashierId = actors.GetUserId(user) }, ct);
            return Results.Ok(saved);
        });
        saleGroup.MapGet("/draft-sale/suspended", async (System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, SaleService sales, CancellationToken ct) =>
        {
            var cashierId = actors.GetUserId(user);
            return Results.Ok(await sales.GetSuspendedDraftsAsync(cashierId, ct));
        });
        // The :guid constraint means a segment that is not a GUID never reaches this handler;
        // routing answers with 404.
        saleGroup.MapPost("/draft-sale/{saleId:guid}/resume", async (Guid saleId, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, SaleService sales, CancellationToken ct) =>
        {
            var cashierId = actors.GetUserId(user);
            return Results.Ok(await sales.ResumeSuspendedAsync(saleId, cashierId, ct));
        });
        // registerId is an optional query parameter; when the query omits it, null is passed to
        // GetDraftAsync.
        saleGroup.MapGet("/draft-sale", async (Guid? registerId, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, SaleService sales, CancellationToken ct) =>
        {
            var cashierId = actors.GetUserId(user);
            var draft = await sales.GetDraftAsync(cashierId, registerId, ct);
            return draft is null ? Results.NoContent() : Results.Ok(draft);
        });
        // Cancel and suspend both return 204 and send no body back.
        saleGroup.MapPost("/draft-sale/cancel", async (System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, SaleService sales, CancellationToken ct) =>
        {
            var cashierId = actors.GetUserId(user);
            await sales.AbandonDraftAsync(cashierId, null, ct);
            return Results.NoContent();
        });
        saleGroup.MapPost("/draft-sale/suspend", async (System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, SaleService sales, CancellationToken ct) =>
        {
            var cashierId = actors.GetUserId(user);
            await sales.SuspendDraftAsync(cashierId, null, ct);
            return Results.NoContent();
        });

        // A caller whose role is not "cashier" but who is flagged as demo admin is listed under
        // "Admin", the enum member name. For example, role "manager" with the demo flag becomes
        // "Admin", while "cashier" with the demo flag stays "cashier".
        saleGroup.MapGet("/documents/series", async (System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, DocumentSeriesService series, CancellationToken ct) =>
        {
            var role = actors.GetRole(user);
            if (role != "cashier" && actors.IsDemoAdmin(user))
                role = nameof(Domain.Enums.Role.Admin);
            return Results.Ok(await series.ListForRoleAsync(role!, ct));
        });
        // documentType is bound from the query string into DigitalDocumentType; a value that does
        // not parse is rejected by minimal-API binding before the handler runs. The role is
        // adjusted by the same demo-admin rule as the series listing.
        saleGroup.MapGet("/documents/next-number", async (DigitalDocumentType documentType, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, DocumentSeriesService series, CancellationToken ct) =>
        {
            var role = actors.GetRole(user);
            if (role != "cashier" && actors.IsDemoAdmin(user))
                role = nameof(Domain.Enums.Role.Admin);
            return Results.Ok(await series.GetNextNumberAsync(role!, documentType, ct));
        });

        // The caller's user id goes to GetSaleAsync together with the sale id; a null result
        // becomes 404.
        saleGroup.MapGet("/sales/{id:guid}", async (Guid id, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, SaleService sales, CancellationToken ct) =>
        {
            var detail = await sales.GetSaleAsync(id, actors.GetUserId(user), ct);
            return detail is null ? Results.NotFound() : Results.Ok(detail);
        });
        // The receipt is returned as a plain-text body, not JSON.
        saleGroup.MapGet("/sales/{id:guid}/receipt", async (Guid id, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, SaleService sales, CancellationToken ct) =>
        {
            var text = await sales.GetReceiptTextAsync(id, actors.GetUserId(user), ct);
            return text is null ? Results.NotFound() : Results.Text(text);
        });
        saleGroup.MapGet("/sales/{id:guid}/email-preview", async (Guid id, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, DigitalPrinterService digital, CancellationToken ct) =>
        {
            var preview = await digital.GetEmailPreviewAsync(id, actors.GetUserId(user), ct);
            return preview is null ? Results.NotFound() : Results.Ok(preview);
        });
        // The PDF is built entirely from the lines, payment and correction fields in the request
        // body, not from a stored sale. A null result becomes 400 with a fixed message.
        saleGroup.MapPost("/sales/printing-template/pdf", async (SalePrintingTemplateRequest request, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, DigitalPrinterService digital, CancellationToken ct) =>
        {
            var pdf = await digital.GetTicketTemplatePdfAsync(
                actors.GetUserId(user),
                request.Lines,
                request.PaymentMethod,
                request.AmountTendered,
                request.Change,
                request.OriginalSaleNumber,
                request.CorrectionSaleNumber,
                request.CorrectionType,
                request.TicketDocumentType,
                request.ReceiverName,
                request.Total,
                request.PrintingTemplate,
                ct);
            return pdf is null ? Results.BadRequest("No se pudo generar el PDF del ticket.") : Results.File(pdf, "application/pdf");
        });
        // Takes the same inputs as the PDF route but has no null check; the service result is sent
        // as text/html.
        saleGroup.MapPost("/sales/printing-template/html", async (SalePrintingTemplateRequest request, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, DigitalPrinterService digital, CancellationToken ct) =>
        {
            var html = await digital.GetTicketTemplateHtmlAsync(
                actors.GetUserId(user),
                request.Lines,
                request.PaymentMethod,
                request.AmountTendered,
                request.Change,
                request.OriginalSaleNumber,
                request.CorrectionSaleNumber,
                request.CorrectionType,
                request.TicketDocumentType,
                request.ReceiverName,
                request.Total,
                request.PrintingTemplate,
                ct);
            return Results.Text(html, "text/html");
        });
        saleGroup.MapPost("/sales/{id:guid}/receipt/pdf", async (Guid id, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, DigitalPrinterService digital, CancellationToken ct) =>
        {
            var pdf = await digital.GetTicketPdfAsync(id, actors.GetUserId(user), ct);
            return pdf is null ? Results.NotFound() : Results.File(pdf, "application/pdf");
        });
        // The body is optional. If it carries at least one line, the ticket is rendered from the
        // request and the route id is not used. If the body is missing, Lines is null, or the list
        // is empty, the stored sale with that id is rendered instead. Either way, a null PDF
        // becomes 404.
        saleGroup.MapPost("/sales/{id:guid}/printing", async (Guid id, SalePrintingTemplateRequest? request, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, DigitalPrinterService digital, CancellationToken ct) =>
        {
            var cashierId = actors.GetUserId(user);
            var pdf = request?.Lines is { Count: > 0 }
                ? await digital.GetTicketTemplatePdfAsync(
                    cashierId,
                    request.Lines,
                    request.PaymentMethod,
                    request.AmountTendered,
                    request.Change,
                    request.OriginalSaleNumber,
                    request.CorrectionSaleNumber,
                    request.CorrectionType,
                    request.TicketDocumentType,
                    request.ReceiverName,
                    request.Total,
                    request.PrintingTemplate,
                    ct)
                : await digital.GetTicketPdfAsync(id, cashierId, ct);
            return pdf is null
                ? Results.NotFound()
                : Results.File(pdf, "application/pdf");
        });
        // onlyProblems defaults to false when the query omits it. The service result is returned
        // as is instead of being wrapped in Results.Ok.
        saleGroup.MapGet("/digital-documents", async (bool? onlyProblems, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, DigitalPrinterService digital, CancellationToken ct) =>
            await digital.ListDocumentsAsync(actors.GetUserId(user), onlyProblems ?? false, ct));

        // This second group shares the /api prefix but checks the AdminOrCashier policy instead of
        // CashierOrAbove.
        var registerGroup = app.MapGroup("/api")
            .RequireAuthorization(AppPolicies.AdminOrCashier);

        registerGroup.MapGet("/device/registers", async (System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, DeviceRegisterService registers, CancellationToken ct) =>
        {
            var cashierId = actors.GetUserId(user);
            return Results.Ok(await registers.ListAsync(cashierId, ct));
        });
        registerGroup.MapPost("/device/registers", async (CreateDeviceRegisterRequest request, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, DeviceRegisterService registers, CancellationToken ct) =>
        {
            var cashierId = actors.GetUserId(user);
            return Results.Ok(await registers.CreateAsync(cashierId, request.Name, ct));
        });
        // ChooseAsync's result is returned directly, so the service, not this handler, decides the
        // response status and shape.
        registerGroup.MapPost("/device/registers/choose", async (ChooseDeviceRegisterRequest request, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, DeviceRegisterService registers, CancellationToken ct) =>
        {
            var cashierId = actors.GetUserId(user);
            return await registers.ChooseAsync(cashierId, request.RegisterId, request.Name, ct);
        });
        // registerId is optional here as well, and the service result is returned unwrapped.
        registerGroup.MapGet("/cash/session", async (Guid? registerId, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, CashService cash, CancellationToken ct) =>
            await cash.GetSessionAsync(actors.GetUserId(user), registerId, ct));
        // Open and close both pass the caller's id and the full request body to CashService and
        // wrap the result in 200 OK.
        registerGroup.MapPost("/cash/open", async (OpenCashSessionRequest request, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, CashService cash, CancellationToken ct) =>
            Results.Ok(await cash.OpenAsync(actors.GetUserId(user), request, ct)));
        registerGroup.MapPost("/cash/close", async (CloseCashSessionRequest request, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, CashService cash, CancellationToken ct) =>
            Results.Ok(await cash.CloseAsync(actors.GetUserId(user), request, ct)));

        // Both control-number-range handlers return the FreeFormService result directly, so status
        // and payload are decided by the service.
        registerGroup.MapGet("/free-form/control-number-range", async (System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, FreeFormService freeForm, CancellationToken ct) =>
        {
            var cashierId = actors.GetUserId(user);
            return await freeForm.ListControlNumberRangesAsync(cashierId, ct);
        });
        registerGroup.MapPost("/free-form/control-number-range", async (SaveControlNumberRangeRequest request, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, FreeFormService freeForm, CancellationToken ct) =>
        {
            var cashierId = actors.GetUserId(user);
            return await freeForm.SaveControlNumberRangeAsync(cashierId, request, ct);
        });

        // Returning the same builder lets the caller chain further mappings, including when the
        // feature flag caused an early return.
        return app;
    }
}
