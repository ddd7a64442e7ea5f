/*
 * Serves one authenticated GET that reports the next ticket or invoice number for a register. The
 * register is resolved first. Its branch and id are then used to require an open session. The
 * peeked number is returned together with that session's id.
 */
using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class NumberEndpoints
{
    /// <summary>Ticket / factura siguiente sin reservar numeración ni imprimir.</summary>
    public static void MapNumbering(this WebApplication app)
    {
        app.MapGet("/api/retail/{registerId:guid}/next-number", async (Guid registerId,
                bool? electronic, bool? asInvoice,
                ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
            {
                var reg = await s.ResolveRegisterAsync(registerId, ct);
                var session = await s.RequireOpenSessionAsync(reg.BranchId, reg.Id, ct);
                // Missing flags count as false, so by default the number is for a non-electronic
                // ticket rather than an invoice.
                var next = await s.PeekNextNumberAsync(reg, electronic == true,
                    asInvoice == true, ct);
                return new NextNumberDto(next.TicketNumber, next.PaperNumbering, session.Id);
            })
            .WithName("NextNumber")
            .RequireAuthorization(Policies.Authenticated);
    }
}
