/*
 * Maps the poll and acknowledge routes for sensitive voice announcements, each a one-line hand-off
 * to SensitiveAnnouncementService. Both routes are marked anonymous, so they answer callers that
 * present no JWT.
 */
using Microsoft.AspNetCore.Authorization;
using Lanverex.Application.Security;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints de anuncios sensibles a voz. Existen para que, con la
/// funcionalidad apagada (<c>KIOSKWEB_SNS_ENABLED</c>, ADR-0017), el síntoma del lado
/// origen sea un 404 claro y no un 503 traducido como caída del backend.
/// </summary>
public static class SensitiveAnnouncementEndpoints
{
    public static IEndpointRouteBuilder MapSensitiveAnnouncementEndpoints(this IEndpointRouteBuilder routes)
    {
        // AllowAnonymous: el KioskController es AllowAnonymous por diseño y todas sus acciones
        // caen aquí durante el bloqueo. El JWT de ese contexto aparece después con el
        // desbloqueo (ADR-0046).
        routes.MapGet("/api/sensitive-announcements/pending",
            static (SensitiveAnnouncementService announcements, CancellationToken ct) =>
                announcements.PollPendingAsync(ct)).AllowAnonymous();
        // The body is nullable, so an acknowledge with no body still reaches AcknowledgeAsync
        // instead of failing binding.
        routes.MapPost("/api/sensitive-announcements/acknowledge",
            static (SensitiveAnnouncementAckRequest? request, SensitiveAnnouncementService announcements, CancellationToken ct) =>
                announcements.AcknowledgeAsync(request, ct)).AllowAnonymous();
        return routes;
    }
}
