/*
 * Maps authenticated routes under /api/purchase-returns for returning goods to suppliers and for
 * the C-invoice compilations built from those returns. Creation and cancellation first resolve the
 * calling user into an actor. Creation is refused unless the request's own check accepts that
 * actor. Compilation runs in two steps, prepare and then issue, both through
 * PreparedInvoiceCompilationService, which also lists prepared documents.
 */
using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Application.Retail.Facturacion;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>Notas de débito: devolución de mercadería al proveedor (salida de stock).</summary>
public static class PurchaseReturnEndpoints
{
    public static IEndpointRouteBuilder MapPurchaseReturnEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/purchase-returns").RequireAuthorization();

        group.MapPost("/", async (Lanverex.Contracts.CreatePurchaseReturnRequest dto, ClaimsPrincipal user, ActorResolver actors,
                                  PurchaseReturnService svc, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            // RequiereAdministradorActivo decides on the resolved actor. When it returns false,
            // the service is never called and the forbidden result is returned instead.
            if (!dto.RequiereAdministradorActivo(actor))
                return ActorValidationError.CreateResult(ActorValidationError.ForbiddenMessage);
            return Results.Ok(await svc.CreateAsync(dto, ct));
        });
        group.MapGet("/{id:guid}", async (Guid id, ClaimsPrincipal user, ActorResolver actors,
                                          PurchaseReturnService svc, CancellationToken ct) =>
            await svc.GetAsync(id, ct));
        // The from and to filters bind as DateOnly query values and facturaCompilada binds as a
        // nullable bool, so leaving any of them out passes null to the service.
        group.MapGet("/", async (string? supplier, DateOnly? from, DateOnly? to, bool? facturaCompilada,
                                 ClaimsPrincipal user, ActorResolver actors,
                                 PurchaseReturnService svc, CancellationToken ct) =>
            await svc.ListAsync(supplier, from, to, facturaCompilada, ct));
        group.MapPost("/{id:guid}/cancel", async (Guid id, ClaimsPrincipal user, ActorResolver actors,
                                                  PurchaseReturnService svc, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            // Cancellation hands the actor to the service, while creation uses it only for the
            // check above.
            return Results.Ok(await svc.CancelAsync(id, actor, ct));
        });

        group.MapPost("/prepare-c-invoice", async (
            PreparedCInvoiceRequest req,
            ClaimsPrincipal user,
            ActorResolver actors,
            PreparedInvoiceCompilationService svc,
            CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            // PointOfSale takes precedence, and ExitPointOfSale is used only when PointOfSale is
            // null. For example, a null PointOfSale with an ExitPointOfSale of 3 sends 3.
            return Results.Ok(await svc.PrepareAsync(actor, new PreparedInvoiceCompilationRequest(
                req.CompanyId, req.BranchId, req.SupplierId, req.Type,
                req.PointOfSale ?? req.ExitPointOfSale, req.DocumentNumber,
                req.From, req.To, req.AsOf, req.UpdatedFrom, req.UpdatedTo), ct));
        });

        group.MapPost("/c-invoice-compilations", async (
            IssueCInvoiceCompilationRequest req,
            ClaimsPrincipal user,
            ActorResolver actors,
            PreparedInvoiceCompilationService svc,
            CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            return Results.Ok(await svc.IssueAsync(actor, req, ct));
        });

        // The optional companyId and status query filters are wrapped into a
        // PreparedInvoiceListQuery.
        group.MapGet("/c-invoice-compilations/prepared", async (
            System.Guid? companyId,
            SupplierCompilationDocumentStatus? status,
            PreparedInvoiceCompilationService svc,
            CancellationToken ct) =>
            Results.Ok(await svc.ListPreparedAsync(new PreparedInvoiceListQuery(companyId, status), ct)));
        return app;
    }
}
