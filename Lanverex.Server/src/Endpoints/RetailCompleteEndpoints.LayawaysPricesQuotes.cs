/*
 * Adds retail routes to a group the caller supplies: layaway workflow listing and counts,
 * customer-specific pricing, printable ticket receipts and professional quotes. Each handler turns
 * query or route values into arguments for CommercialService or PrintService and maps the result
 * to a contract DTO. Query values arrive as nullable types, so leaving them out means no filter.
 */
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Commercial;
using Lanverex.Server.Auth;
using System.Security.Claims;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Retail endpoints completados sobre la capa application ya existente:
/// etapas reales de apartado, pre-cálculo de precio final, recibo para
/// impresión y quote profesional con utilidad/impuesto. Estos endpoints
/// expanden <c>MapRetailEndpoints</c> sin tocar los pre-existentes.
/// </summary>
public static partial class RetailCompleteEndpoints
{
    public static RouteGroupBuilder MapRetailCompleteEndpoints(this RouteGroupBuilder group)
    {
        // ---------------- P07: Etapas de apartado ----------------

        group.MapGet("/workflow/layaways", async Task<IReadOnlyList<LayawayDto>> (
            bool? canceled, string? q,
            LayawayStage? stage, DateOnly? from, DateOnly? to, int? customerId,
            CommercialService svc, CancellationToken ct) =>
        {
            // Maps the contract enum to the domain enum one value at a time. A missing stage, or
            // any value not listed, becomes null and is passed as no workflow stage.
            var domainStage = stage switch
            {
                LayawayStage.Reserved => LayawayWorkflowStage.Reserved,
                LayawayStage.PaymentNotice => LayawayWorkflowStage.PaymentNotice,
                LayawayStage.CollectionNotice => LayawayWorkflowStage.CollectionNotice,
                LayawayStage.FollowUp => LayawayWorkflowStage.FollowUp,
                _ => (LayawayWorkflowStage?)null
            };

            // A missing canceled flag is treated as false.
            var layaways = await svc.ListLayawaysAsync(canceled ?? false, q,
                workflowStage: domainStage,
                dateFrom: from, dateTo: to, customerId: customerId, ct: ct);

            // The customer's full name is not looked up, so every DTO from this list carries a
            // null name.
            return layaways.Select(l => CommercialMappers.LayawayToDto(l, customerFullName: null)).ToList();
        });

        group.MapGet("/workflow/layaways/counts", async (
            string bucket, DateOnly? from, DateOnly? to,
            CommercialService svc, CancellationToken ct) =>
        {
            // Unlike the other filters, bucket is not nullable, so minimal-API binding rejects
            // requests that leave it out. Its meaning is left to CountLayawayWorkflowAsync.
            var counts = await svc.CountLayawayWorkflowAsync(bucket, from, to, ct);
            // Only three totals reach the client: all, this week and overdue.
            return new LayawayCountsDto(counts.All, counts.ThisWeek, counts.Overdue);
        });

        // ---------------- P13: Pre-cálculo de precio final ----------------

        group.MapGet("/products/{productId:guid}/customer-price", async (
            Guid productId, Guid? customerId,
            CommercialService s, CancellationToken ct) =>
        {
            // A null customerId is passed through as is. The service returns both list and final
            // price, so the client can show a discount next to the original.
            var result = await s.GetCustomerPriceAsync(productId, customerId, ct);
            return new CustomerPriceDto(
                result.ListPrice, result.FinalPrice, result.AppliedRuleName, result.HasListPromotion);
        });

        // ---------------- P04: Recibo para impresión ----------------

        group.MapGet("/tickets/{id:guid}/receipt", async (
            Guid id, PrintService s, CancellationToken ct) =>
        {
            // The receipt document goes back exactly as PrintService built it, with no mapping.
            var doc = await s.GetTicketReceiptAsync(id, ct);
            return doc;
        });

        // ---------------- P06: Quote profesional ----------------

        group.MapPost("/quotes/professional", async (
            Guid id, ClaimsPrincipal u, ActorResolver a, CommercialService s, CancellationToken ct) =>
        {
            // id is not part of the route template, so minimal-API binding takes it from the query
            // string.
            var (actorUserId, actorName, actorEmployeeId) = await a.ResolveAsync(u);
            var quote = await s.CreateProfessionalQuoteAsync(id, ct);
            return CommercialMappers.QuoteToDto(quote);
        });

        return group;
    }
}
