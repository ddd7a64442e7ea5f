using System.Security.Claims;
using Lanverex.Application.Driveway;
using Lanverex.Application.Retail;
using Lanverex.Application.Retail.Sessions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Administration;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Session Bundle (ADR-0007). El resolver de
/// GraphQL recibía el body como JSON con <c>ReadFromJsonAsync</c>; acá cada endpoint
/// declara el body como tipo y va por un filtro de endpoint real (excepción
/// documentada a ADR-0006: los artículos se resuelven por context y no necesitan
/// filtro). Mantiene las mismas particularidades de transporte:
/// Bundle entrega el pack completo máx. 3 MB / 50k líneas gzip (175 MB); post-session
/// solo la transacción; progress lo best-effort.
/// </summary>
public static class SessionEndpoints
{
    public static IEndpointRouteBuilder MapSessionEndpoints(this IEndpointRouteBuilder routes)
    {
        routes.MapPost("/api/story/items", async (
            StoryItemsRequest request, StoryService stories, CancellationToken ct) =>
        {
            var result = await stories.GetItemsAsync(request, GzipRequest(request.Context), ct);
            return result is null ? Results.Unauthorized() : TypedResults.Ok(result);
        }).AddEndpointFilter<SessionEndpointFilter>();

        routes.MapPost("/api/sessions/bundle", async (
            SessionBundleRequest request,
            StoryService stories,
            CancellationToken ct) =>
        {
            var result = await stories.CreateSessionBundleAsync(request, GzipRequest(request.Context), ct);
            return result is null ? Results.Unauthorized() : TypedResults.Ok(result);
        }).AddEndpointFilter<SessionEndpointFilter>();

        // POST /api/sessions — post-session; el resultado llega empaquetado (un 503
        // DatabaseUnavailableException a solas no podía componerse con el 200:
        // controlador viejo → estación en offline-only con la sesión ya instanciada).
        routes.MapPost("/api/sessions", async (
            SessionPostRequest request,
            StoryService stories,
            CancellationToken ct) =>
            TypedResults.Ok(await stories.CreateSessionAsync(request, GzipRequest(request.Context), ct)))
            .AddEndpointFilter<SessionEndpointFilter>();

        // POST /api/sessions/progress — solo cuando el bundle viene vacío (best-effort
        // por design: la parte persistida no devuelve el código).
        routes.MapPost("/api/sessions/progress", async (
            SessionPostRequest request, StoryService stories, CancellationToken ct) =>
        {
            var ok = await stories.CreateSessionProgressAsync(request, GzipRequest(request.Context), ct);
            return ok ? Results.NoContent() : Results.Unauthorized();
        }).AddEndpointFilter<SessionEndpointFilter>();

        routes.MapPost("/api/sessions/{id:long}/repatriation-resolution",
            static (
                long id,
                SessionRepatriationResolutionRequest request,
                StoryService stories,
                DrivewayService driveway,
                AuditService audit,
                HttpContext http,
                ActorResolver actorResolver,
                CancellationToken ct) => RetailWorkflowEndpoints.HandleRepatriationResolution(
                    id, request, stories, driveway, audit, http, actorResolver, ct))
            .AddEndpointFilter<SessionEndpointFilter>();

        routes.MapGet("/api/sessions/by-badge/{value}", static async (
            string value,
            StoryService stories,
            ClaimsPrincipal user,
            ActorResolver actor,
            CancellationToken ct) =>
            await stories.GetSessionByBadgeAsync(User: user, Actor: await actor.ResolveAsync(user, ct), Value: value, ct));

        routes.MapGet("/api/sessions/{id:long}/repatriation-evidence", static async Task<IResult> (
            long id,
            StoryService stories,
            HttpContext http,
            AuditService audit,
            ActorResolver actorResolver,
            CancellationToken ct) =>
        {
            var evidence = await stories.GetSessionRepatriationEvidenceAsync(id, ct);
            if (evidence is null)
            {
                return Results.NotFound(new { message = "SESSION_NOT_FOUND" });
            }

            _ = audit.LogAsync(new AuditWrite(
                SourceApp: AppNames.Service,
                Action: AuditActions.RepatriationEvidenceRead,
                UserId: http.User.FindFirst("userId")?.Value,
                EntityType: AuditEntityTypes.Session,
                EntityId: id,
                Payload: new { session_id = id },
                Notes: "Lector de repatriación consultó evidencia remota de sesión",
                Ip: AuditEvidenceMapper.Ip(http),
                Endpoint: AuditEvidenceMapper.Endpoint(http),
                Method: AuditEvidenceMapper.Method(http),
                Channel: AuditEvidenceMapper.FromRequest(http.Request)?.Channel ?? ApiAuditChannels.Internal,
                RequestId: AuditEvidenceMapper.RequestId(http)
            ), ct);

            return Results.Ok(evidence);
        });

        return routes;
    }

    private static bool GzipRequest(RequestContext? context = null)
    {
        _ = context;
        return false;
    }
}
