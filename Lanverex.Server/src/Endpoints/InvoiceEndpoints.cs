using System.Security.Claims;
using Lanverex.Application.Fiscal;
using Lanverex.Contracts;
using Lanverex.Domain;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Factura electrónica: convertir, reenumerar, firmar y enviar el DTE.
/// </summary>
public static class InvoiceEndpoints
{
    /// <summary>
    /// Maps the four invoice routes; each requires an authorised user. A non-GUID id fails the
    /// route constraint, so the handler never runs. The acting user always comes from
    /// ActorResolver, never from the request. On send, email is optional and read from the query
    /// string; null is passed through to the service.
    /// </summary>
    public static IEndpointRouteBuilder MapInvoiceEndpoints(this IEndpointRouteBuilder api)
    {
        // Convertir una venta en factura.
        // Devuelve el documento electrónico resultante.
        api.MapPost("/sales/{saleId:guid}/as-invoice", async (
                Guid saleId, ConvertToInvoiceRequest r, ClaimsPrincipal u, ActorResolver a, FiscalService s, CancellationToken ct) =>
            await s.ConvertToInvoiceAsync(saleId, r.CcfReceptorId, a.UserId, ct))
            .RequireAuthorization();

        // Factura especial por set pendiente.
        api.MapPost("/dte-sets/{id:guid}/special-invoice", async (
                    Guid id, ActorResolver a, FiscalService s, CancellationToken ct) =>
                await s.CreateSpecialInvoiceFromSetAsync(id, a.UserId, ct))
            .RequireAuthorization();

        // Reenumerar e-invoice: emitir de nuevo con correlativo(s) nuevo(s).
        api.MapPost("/invoice/{id:guid}/renumerar", async (
                    Guid id, RenumberEInvoiceRequest r, ClaimsPrincipal u, ActorResolver a, FiscalService s, CancellationToken ct) =>
                await s.RenumberElectronicInvoiceAsync(id, r, a.UserId, ct))
            .RequireAuthorization();

        // Firmar y enviar el DTE ya construido.
        api.MapPost("/{id:guid}/send", async (
                Guid id, string? email, ClaimsPrincipal u,
                ActorResolver a, FiscalService s, CancellationToken ct) =>
            await s.SubmitElectronicInvoiceAsync(id, email, a.UserId, ct))
            .RequireAuthorization();

        // Return the same builder so further mappings can chain.
        return api;
    }
}
