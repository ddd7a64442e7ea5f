/*
 * Registers the treasury GET routes under a /treasury group, passing the optional from/to query
 * dates or the cancellation token to TreasuryService and returning its results.
 */
using System.Security.Claims;
using Lanverex.Application.Accounting;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Lanverex.Server.Endpoints;

/// <summary>Endpoints del Tesoro: documentos de caja y pasivos.</summary>
public static class TreasuryEndpoints
{
    public static IEndpointRouteBuilder MapLanverexTreasuryEndpoints(this IEndpointRouteBuilder v1)
    {
        // The group path is relative to v1, so every route here inherits whatever prefix v1
        // already carries.
        var treasury = v1.MapGroup("/treasury").WithTags("Treasury");

        // GET /api/v1/treasury/documents?from=&to=
        treasury.MapGet("/documents", async (
                DateOnly? from, DateOnly? to,
                ClaimsPrincipal u, ActorResolver a, TreasuryService s, CancellationToken ct)
            => await s.GetDocumentsAsync(from, to, ct));

        // GET /api/v1/treasury/liabilities — saldos de pasivos.
        treasury.MapGet("/liabilities", async (
                ClaimsPrincipal u, ActorResolver a, TreasuryService s, CancellationToken ct)
            => await s.GetLiabilityBalancesAsync(ct));

        // It returns v1 rather than the treasury group, so callers keep chaining at the version
        // level.
        return v1;
    }
}
