using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints del módulo Retail. Expone los productos compuestos:
/// producibles, previsualización de producción y producción.
/// </summary>
public static class RetailEndpoints
{
    /// <summary>
    /// Routes are relative to the builder passed in. Preview and production take the same
    /// ProduceRequest scoped by the caller's claim-resolved obra; only production also records the
    /// actor name, and only producibles is further scoped by almacen.
    /// </summary>
    public static IEndpointRouteBuilder MapLanverexRetailEndpoints(this IEndpointRouteBuilder v1)
    {
        // /api/v1/productions/... — Productos compuestos.
        var productions = v1.MapGroup("/productions").WithTags("Productions");

        // GET /api/v1/productions/producibles
        productions.MapGet("/producibles", async (
            ClaimsPrincipal u, ActorResolver a, ProductionService s, CancellationToken ct) =>
            await s.GetProducibleCombosAsync(a.ResolveObra(u), a.ResolveAlmacen(u), ct));

        // POST /api/v1/productions/preview — previsualiza la producción.
        productions.MapPost("/preview", async (
            ProduceRequest r, ClaimsPrincipal u, ActorResolver a,
            ProductionService s, CancellationToken ct) =>
            await s.PreviewAsync(r, a.ResolveObra(u), ct));

        // POST /api/v1/productions — ejecuta la producción.
        productions.MapPost("", async (
            ProduceRequest r, ClaimsPrincipal u, ActorResolver a,
            ProductionService s, CancellationToken ct) =>
            await s.ProduceAsync(r, a.ResolveActorNombre(u), a.ResolveObra(u), ct));

        // Returns the same builder so registrations can be chained.
        return v1;
    }
}
