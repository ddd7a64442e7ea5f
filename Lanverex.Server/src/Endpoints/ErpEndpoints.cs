/*
 * Exposes the outbound DTE queue to the ERP side. One route lists pending documents filtered by
 * type codes and an optional limit. The other marks a document as sent once the ERP reports its
 * own document id, packing the route id, ERP id, caller principal, resolved actor and request
 * audit evidence into a single command.
 */
using Lanverex.Application.Erp.Dte;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints del boundary de integración saliente hacia el ERP.
/// </summary>
public static class ErpEndpoints
{
    public static IEndpointRouteBuilder MapErpEndpoints(this IEndpointRouteBuilder routes)
    {
        // GET /api/erp/dtes/pending — por defecto DTE 52 para auditoría/operación.
        // Las estaciones asignadas consumen el feed a través del túnel /api/erp.
        routes.MapGet("/api/erp/dtes/pending", async (
            IErpDteOutboxReader reader,
            CancellationToken ct,
            string? dte_type_codes = null,
            int? limit = null) =>
        {
            // Only a missing parameter falls back to the delivery-note code; an empty or blank
            // value splits into an empty array instead. Example: "52, 33;;" yields ["52", "33"].
            var codes = (dte_type_codes ?? ErpDteDocumentTypeCodes.DeliveryNote)
                .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToArray();
            var result = await reader.ListPendingAsync(new ErpPendingDteQuery(codes, limit), ct);
            return Results.Ok(result);
        });

        routes.MapPost("/api/erp/dtes/{id:int}/ack", async (
            int id,
            ErpDteAckRequest request,
            IErpDteOutboxAcknowledgementService acknowledgements,
            ActorResolver actorResolver,
            HttpContext http,
            CancellationToken ct) =>
        {
            // Null, zero and negative ids all fail this pattern, which guarantees a positive value
            // before .Value is read below.
            if (request.ErpDocumentId is not > 0)
            {
                return Results.BadRequest(new { message = "erp_document_id es obligatorio" });
            }

            var result = await acknowledgements.AcknowledgeSentAsync(
                new ErpDteAckCommand(
                    id,
                    request.ErpDocumentId.Value,
                    http.User,
                    actorResolver(http.User),
                    AuditEvidenceMapper.FromRequest(http.Request)),
                ct);
            return Results.Ok(result);
        });

        return routes;
    }
}
