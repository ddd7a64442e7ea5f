/*
 * Maps the label-scale HTTP API onto LabelScaleService: connecting and disconnecting scales,
 * reading and saving the free-price tax setting, listing tickets and running a diagnostic probe.
 * Each handler only binds the request, resolves services and forwards to one service call. Admin
 * actions also pass the caller's display name from ActorResolver, so the service receives who
 * acted.
 */
using Microsoft.Extensions.Options;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Security;

namespace Lanverex.Server.Endpoints;

public static class LabelScaleEndpoints
{
    public static IEndpointRouteBuilder MapLabelScaleEndpoints(this IEndpointRouteBuilder routes)
    {
        // Both groups share the same prefix and differ only in authorization: this one requires
        // the Admin role, while the next requires the LabelScalePrint permission.
        var admin = routes.MapGroup("/api/label-scale")
            .RequireAuthorization(policy => policy.RequireRole(AppRoles.Admin));
        var print = routes.MapGroup("/api/label-scale")
            .RequireAuthorization(policy => AppPolicies.RequirePermission(policy, Permission.LabelScalePrint));

        // The query flag `all` is nullable, and `all == true` turns both a missing value and false
        // into false, so leaving it out targets only the given scaleId.
        admin.MapPost("/connect", static async (
            Guid? scaleId,
            bool? all,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            LabelScaleService service,
            CancellationToken ct) =>
            await service.ConnectAsync(actors.DisplayName(user), scaleId: scaleId, all: all == true, ct));

        admin.MapPost("/disconnect", static async (
            Guid? scaleId,
            bool? all,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            LabelScaleService service,
            CancellationToken ct) =>
            await service.DisconnectAsync(actors.DisplayName(user), scaleId: scaleId, all: all == true, ct));

        // This route is mapped on the root builder rather than a group, so it carries its own
        // policy that lets cashiers as well as admins read the tax setting.
        routes.MapGet("/api/label-scale/free-price-tax", static async (
            LabelScaleService service,
            CancellationToken ct) => await service.GetFreePriceTaxDtoAsync(ct))
            .RequireAuthorization(policy => policy.RequireRole(AppRoles.Cashier, AppRoles.Admin));

        admin.MapPut("/free-price-tax", static async (
            FreePriceTaxDto request,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            LabelScaleService service,
            CancellationToken ct) =>
            await service.SaveFreePriceTaxAsync(request, actors.DisplayName(user), ct));

        print.MapGet("/tickets", static async (
            string? number,
            LabelScaleService service,
            CancellationToken ct) => await service.GetTicketsAsync(number, ct));

        // A missing showAll counts as false, and the probe result is returned wrapped in a 200 OK
        // response.
        admin.MapPost("/diagnostics/probe", static async (
            bool? showAll,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            LabelScaleService service,
            CancellationToken ct) => Results.Ok(
            await service.ProbeAsync(actors.DisplayName(user), showAll == true, ct)));

        return routes;
    }
}
