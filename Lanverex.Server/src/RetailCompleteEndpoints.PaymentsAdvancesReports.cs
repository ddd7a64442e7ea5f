/*
 * Maps the retail HTTP endpoints for recording a payment, managing advances (list, give, consume,
 * liquidate, reactivate) and producing purchase and cash reports. The payment and advance handlers
 * resolve the caller's user id from the ClaimsPrincipal through ActorResolver, build a command
 * from the request body and delegate to a service. The report handlers take no user.
 * Purchase-report generation returns an informe id, then reads the pack for that id back and
 * parses it, while the GET route returns that same pack unparsed.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server;

public static class RetailCompleteEndpoints
{
    /// <summary>
    /// Extension method that returns the same builder so registration calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapRetailComplete(this IEndpointRouteBuilder endpoints)
    {
        // ----- pagos: registro de cobro ---------------------------------------
        endpoints.MapPost("/retail/payments/{id:guid}/receive",
            async Task<AdvanceDto> (
                Guid id, Lanverex.Contracts.ReceivePaymentRequest r, ClaimsPrincipal u, ActorResolver a, CommercialService c,
                AdvanceService s, CancellationToken ct) =>
                (await c.ReceivePaymentAsync(a.UserId(u), id,
                    new ReceivePaymentCommand(r.Method, r.Amount.Value, r.Amount.Currency, r.Reference, r.Notes,
                        r.CarrierCode, r.VoucherCode, r.AuthorizationCode, r.CommerceReference, r.CardLastFour, r.CardIssuer),
                    ct)).ToContract());

        // ----- avances/consumos -----------------------------------------------
        endpoints.MapGet("/retail/advances",
            async Task<IReadOnlyList<AdvanceDto>> (
                Guid partyId, AdvancePartyKind party, ClaimsPrincipal u, ActorResolver a, AdvanceService s,
                CancellationToken ct) =>
                await s.ListAsync(a.UserId(u), partyId, party, ct));

        // The party value is not in the route template, so minimal APIs bind it from the query
        // string.
        endpoints.MapPost("/retail/advances/give",
            async Task<AdvanceDto> (
                AdvancePartyKind party, Lanverex.Contracts.GiveAdvanceRequest r, ClaimsPrincipal u, ActorResolver a, AdvanceService s,
                CancellationToken ct) =>
                (await s.GiveAsync(a.UserId(u), party, new GiveAdvanceCommand(r.PartyId, r.Label, r.InitialAmount),
                    ct)).ToContract());

        // TypedResults.Ok fixes the response to a 200 with the service result as its body.
        endpoints.MapPost("/retail/advances/{id:guid}/consume",
            async Task<Ok<AdvanceDto>> (
                Guid id, Lanverex.Contracts.ConsumeAdvanceRequest r, ClaimsPrincipal u, ActorResolver a, AdvanceService svc,
                CancellationToken ct) =>
                TypedResults.Ok(await svc.ConsumeAsync(a.UserId(u), id,
                    new ConsumeAdvanceCommand(r.RelatedEntryId, r.ReferenceNumber, r.Label, r.Amount, r.OperatorName), ct)));

        // Takes no request body; only the route id and the acting user reach the service.
        endpoints.MapPost("/retail/advances/{id:guid}/liquidate",
            async Task<Ok<AdvanceDto>> (
                Guid id, ClaimsPrincipal u, ActorResolver a, AdvanceService svc, CancellationToken ct) =>
                TypedResults.Ok(await svc.LiquidateAsync(a.UserId(u), id, ct)));

        endpoints.MapPost("/retail/advances/{id:guid}/reactivate",
            async Task<Ok<AdvanceDto>> (
                Guid id, ClaimsPrincipal u, ActorResolver a, AdvanceService svc, CancellationToken ct) =>
                TypedResults.Ok(await svc.ReactivateAsync(a.UserId(u), id, ct)));

        // ----- reporting -------------------------------------------------------
        endpoints.MapPost("/retail/reports/purchase",
            (GeneratePurchaseReportRequest r) =>
            {
                // Phone stays null unless a customer id is given and both lookups succeed. A first
                // field that is not a string becomes an empty string.
                string? phone = null;
                if (r.CustomerId is { } customerId &&
                    LinLegacy.IsAlive(Twins.ItemlastSave(customerId, UDC.T_LGCLIENTES)) &&
                    Twins.TvalLastSave(customerId, 8).Has)
                    phone = (Twins.TvalLastSave(customerId, 8).F[0] as string ?? "").Trim();

                // The numeric Metodo is cast straight to the PuntosVentas enum with no range
                // check, so an undefined value passes through unchanged.
                var req = new reportPuntoVenta.GenerateInformeRequest(
                    r.SaleId, (reportPuntoVenta.PuntosVentas)r.Metodo,
                    phone,
                    r.CustomerCi, r.CashCaptureType, r.SaleItemIds);
                // The returned id is the key used on the next line to fetch the generated pack.
                int informeId = BusyPurchaseReport.Generate(r.SaleId, req);

                // Reads the same pack that GET /retail/reports/purchase/{informeId} returns, but
                // parsed into a report set here.
                return Lanverex.Contracts.PurchaseReportSetParser.Parse(PuntoVentaActual.GetSDTCrearPack(informeId));
            });

        // The numeric PaymentType is cast to TipoDePago, and the call's result is returned as the
        // response.
        endpoints.MapPost("/retail/reports/cash",
            (GenerateCashTransactionReportRequest r) =>
                cajaC01010.GenerarInformePorTransaccionDeDinero(
                    (cajaC01010.TipoDePago)r.PaymentType, r.ItemId, r.AmountReceived, r.AmountIntent));

        // The int route constraint means a non-numeric informeId does not match this route.
        endpoints.MapGet("/retail/reports/purchase/{informeId:int}",
            (int informeId) => PuntoVentaActual.GetSDTCrearPack(informeId));

        endpoints.MapPost("/retail/reports/purchase/detalles",
            (PdvDetallesRequest r) =>
            {
                // consumeAcumulados is always true on this path.
                var req = new reportPuntoVenta.GetPdvDetallesRequest(
                    (reportPuntoVenta.PdvInformeTipo)r.Tipo, r.Mediodepago, consumeAcumulados: true);
                // Only the Lines of the wrapped pack are sent back to the caller.
                return new Lanverex.Contracts.WirePack(
                    reportPuntoVenta.GetPdvDetallesInformesAcumulados(req)).Lines;
            });

        // Returning the builder lets the caller keep chaining endpoint registrations.
        return endpoints;
    }
}
