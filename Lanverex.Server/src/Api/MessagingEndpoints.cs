/*
 * Exposes authenticated /api routes for reading and saving a company's messaging settings, sending
 * a sale document to a customer, and listing the available channels. Every handler resolves the
 * company from the caller's claims through ActorResolver before delegating to MessagingService.
 * Each returns the service result unchanged as its response. Only the send route also resolves the
 * acting user's id, which it passes to the service alongside the company.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

/// <summary>
/// Mensajería al cliente: configuración de canales, envío de documentos
/// de la venta y consulta de los canales disponibles.
/// </summary>
public static class MessagingEndpoints
{
    public static IEndpointRouteBuilder MapMessagingEndpoints(
        this IEndpointRouteBuilder app)
    {
        // Authorization is required once on the group, which covers all four routes mapped below.
        var group = app.MapGroup("/api").RequireAuthorization();

        group.MapGet("/messaging", async (
            ClaimsPrincipal? u, ActorResolver a,
            MessagingService s, CancellationToken ct) =>
        {
            var companyId = await u.TenantRequiredAsync(a, ct);
            return await s.GetSettingsAsync(companyId, ct);
        });

        group.MapPut("/messaging", async (
            SaveMessagingSettingsRequest r,
            ClaimsPrincipal? u, ActorResolver a,
            MessagingService s, CancellationToken ct) =>
        {
            var companyId = await u.TenantRequiredAsync(a, ct);
            return await s.SaveSettingsAsync(companyId, r, ct);
        });

        group.MapPost("/messaging/send", async (
            SendDocumentRequest r,
            ClaimsPrincipal? u, ActorResolver a,
            MessagingService s, CancellationToken ct) =>
        {
            var companyId = await u.TenantRequiredAsync(a, ct);
            // The send route alone needs the user id as well as the company, and both are awaited
            // before SendAsync runs.
            var userId = await u.UserIdRequiredAsync(a, ct);
            var result = await s.SendAsync(companyId, userId, r, ct);
            return result;
        });

        // Sondeo liviano de los canales disponibles.
        group.MapGet("/messaging/channels", async (
            ClaimsPrincipal? u, ActorResolver a,
            MessagingService s, CancellationToken ct) =>
        {
            var companyId = await u.TenantRequiredAsync(a, ct);
            return await s.AvailabilityAsync(companyId, ct);
        });

        return app;
    }
}
