using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Application.Retail;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints finales del Retail Complete UI: cuenta de crédito,
/// cancelación de apartado e historial del cliente.
/// </summary>
public static partial class RetailCompleteEndpoints
{
    /// <summary>Resumen de la cuenta de crédito por cuenta contable.</summary>
    public static async Task<CustomerAccountDto> GetCustomerAccount(
        Guid id, CommercialService s, CancellationToken ct)
        => await s.GetCustomerAccountAsync(id, ct);

    /// <summary>Cancela un apartado y devuelve mercancia y abonos.</summary>
    public static async Task<LayawayDto> CancelLayawayById(
        Guid id, CancelLayawayRequest r, ClaimsPrincipal u,
        ActorResolver a, CommercialService s, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var layaway = await s.CancelLayawayAsync(new CancelLayawayCommand(
            id, u?.GetUserId(), a.ForActor(), now,
            new CommercialLine("Cancelación", null, 1m, 0m, now, 0, u?.GetUserId(),
                null, CommercialLineKind.Operational),
            r.Reason), ct);
        return layaway;
    }

    /// <summary>Movimientos de crédito, historial de pagos y timbres por cliente.</summary>
    public static async Task<CustomerHistoryDto> GetCustomerHistoryById(
        Guid id, ClaimsPrincipal u, ActorResolver a, CustomerHistoryService s, CancellationToken ct)
    {
        SupervisorResolver.RequireSupervisor(u);
        return await s.GetHistoryAsync(id, a.ForActor(), ct);
    }
}
