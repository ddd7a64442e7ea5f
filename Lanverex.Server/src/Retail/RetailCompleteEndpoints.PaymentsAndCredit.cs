using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Retail;

/// <summary>
/// Endpoints comerciales: cobro de documentos, gestión de créditos, cartera
/// comercial y adelantos por persona.
/// </summary>
public static class RetailCompleteEndpoints
{
    /// <summary>
    /// Each entry pairs a label with a permission code, and entries are split by '|'. nameof ties
    /// each code to a PermissionCodes member, so renaming a member updates the string and removing
    /// one fails the build.
    /// </summary>
    private const string StaffOnly =
        "PPosVentas=" + nameof(PermissionCodes.PpVentas) + " | PPosDevoluciones=" + nameof(PermissionCodes.PpDevoluciones);

    /// <summary>Asignar/modificar límite de crédito y terminar un crédito con pago.</summary>
    private const string CreditManagement =
        "PPosModifCredito=" + nameof(PermissionCodes.PpModifCredito) + "|PFinalizarCreditos=" + nameof(PermissionCodes.PFinalizarCreditos);

    /// <summary>
    /// Taking a payment and reading receivables both require CreditManagement, not StaffOnly.
    /// Advances are open to staff with sales or returns permission. A missing pendingOnly query
    /// value means false, so all balances are listed.
    /// </summary>
    public static void MapRetailCompleteEndpoints(this IEndpointRouteBuilder app)
    {
        // --- Cobro de un documento ------------------------------------------

        app.MapPost("/api/v1/retail/documents/{id:guid}/payments", async (
            Guid id,
            ReceivePaymentRequest r,
            ClaimsPrincipal u,
            ActorResolver a,
            CommercialService s,
            OperationKeys k,
            CancellationToken ct) =>
            await s.ReceivePaymentAsync(id, a.Resolve(u), r, k, ct).ConfigureAwait(false))
            .MapPackUiAccess(CreditManagement);

        // --- Créditos -------------------------------------------------------

        // Asignar o modificar el límite de crédito de un cliente o proveedor.
        app.MapPut("/api/v1/retail/parties/{id:guid}/credit-terms", async (
            Guid id,
            SetCreditTermsRequest r,
            ClaimsPrincipal u,
            ActorResolver a,
            CommercialService s,
            CancellationToken ct) =>
        {
            await s.SetCreditTermsAsync(id, a.Resolve(u), r, ct).ConfigureAwait(false);
            // The 204 is returned only after the update completes. If it throws, no 204 is sent.
            return Results.NoContent();
        })
        .MapPackUiAccess(CreditManagement);

        // --- Cartera comercial ----------------------------------------------

        // El detalle de cuentas con saldo por cliente y/o proveedor. Lectura con
        // el mismo permiso que administra el crédito.
        app.MapGet("/api/v1/retail/credit/receivables", async (
            CommercialService service,
            CancellationToken ct) =>
            await service.GetReceivablesAsync(ct).ConfigureAwait(false))
            .MapPackUiAccess(CreditManagement);

        // --- Adelantos ------------------------------------------------------

        // Lo adelantado por una persona: saldo disponible (adelantado menos aplicado).
        app.MapGet("/api/v1/retail/advances", async (
            AdvancePartyKind party,
            bool? pendingOnly,
            ClaimsPrincipal u,
            ActorResolver a,
            AdvanceService s,
            CancellationToken ct) =>
            await s.GetBalancesAsync(
                party, pendingOnly ?? false, a.Resolve(u), ct).ConfigureAwait(false))
            .MapPackUiAccess(StaffOnly);
    }
}
