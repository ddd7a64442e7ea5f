/*
 * Maps a tenant-scoped route pair under /api/purchase-returns for listing and creating supplier
 * returns.
 */
using Lanverex.Application.Admin;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Tenancy;
using Lanverex.Server.Auth;

namespace Lanverex.Server.ApiEndpoints;

/// <summary>Devoluciones a proveedor — lectura con Cajero, alta con Admin.</summary>
public static partial class PurchaseReturnEndpoints
{
    public static IEndpointRouteBuilder MapPurchaseReturnEndpoints(this IEndpointRouteBuilder routes)
    {
        RouteGroupBuilder g = routes.MapGroup("/api/purchase-returns")
            .WithTenantScope();

        // Authorization is set per route rather than on the group, so listing needs only the
        // Cashier policy while creating needs Admin.
        g.MapGet("/", ListAsync).RequireAuthorization(LanverexPolicies.Cashier);
        g.MapPost("/", CreateAsync).RequireAuthorization(LanverexPolicies.Admin);

        return routes;
    }
}
