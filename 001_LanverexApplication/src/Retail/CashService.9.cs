using Microsoft.Extensions.DependencyInjection;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Users;
using Lanverex.Reporting;

namespace Lanverex.Application.Retail;

/// <summary>
/// Caja (turno): apertura, movimientos de efectivo, cierre con arqueo ciego e historial. Cash
/// register (shift): opening, cash movements, blind close with counting, and history.
/// </summary>
public sealed partial class CashService
{
    /// <summary>
    /// Abre un turno en la caja indicada. Si el negocio fija una caja por equipo y este equipo ya
    /// tiene una, la caja debe ser esa. Un equipo registrado sin caja fija y sin permiso de
    /// tiendas no abre turno cuando hay mas de una caja activa. Una caja con turno abierto
    /// responde con el codigo de caja ya abierta.
    /// </summary>
    public async Task<CashSessionDto> OpenAsync(OpenSessionRequest request, Actor actor, CancellationToken ct)
    {
        // Either right is enough to open; with neither, the failure reports the missing cash.close
        // right.
        if (!actor.Has("cash.close") && !actor.Has("sales.create"))
            actor.Require("cash.close");
        var register = await data.FirstOrDefaultAsync(data.Query<CashRegister>().Where(r => r.Id == request.RegisterId
                && r.IsActive && r.DeletedUtc == null), ct)
            ?? throw AppException.NotFound("cash.register_not_found", "Caja no encontrada.");
        await retail.RequireBranchAccessAsync(actor, register.Id, ct);
        var business = await retail.BusinessAsync(ct);
        var fixedPerDevice = business.FixedRegisterPerDevice;
        RegisteredTerminal? terminal = null;
        CashRegister? fixedRegister = null;
        // The terminal is loaded only when the business fixes one register per device, so the
        // multi-register check below applies only in that mode.
        if (fixedPerDevice && actor.TerminalId is { } tid)
            terminal = await data.FirstOrDefaultAsync(data.Query<RegisteredTerminal>().Where(t => t.Id == tid), ct);
        if (fixedPerDevice)
            fixedRegister = await DeviceRegisterAsync(actor, ct);
        if (fixedRegister is not null && fixedRegister.Id != register.Id)
            throw AppException.Conflict("cash.device_register", $"Este equipo trabaja en {fixedRegister.Name}. Un administrador la cambia en Configuración › Equipos autorizados.");
        // Un equipo registrado sin caja fija no arranca en una tienda que opera varias cajas:
        // en un local con caja unica el flujo es silencioso; con varias, un administrador la asigna.
        if (terminal is not null && fixedRegister is null && !actor.Has("stores.manage")
            && await data.CountAsync(data.Query<CashRegister>().Where(r => r.IsActive && r.DeletedUtc == null), ct) > 1)
            throw AppException.Forbidden("cash.device_without_register", "Este equipo aún no tiene caja asignada. Un administrador la asigna en Configuración › Equipos autorizados, o abriendo aquí el turno con su PIN.");
        CashSession session;
        try
        {
            // The session and its seed movement are written in one transaction, so neither is kept
            // without the other.
            session = await tx.RunAsync(async () =>
            {
                var s = new CashSession
                {
                    RegisterId = register.Id,
                    OpenedByUserId = actor.UserId,
                    OpeningFloat = Guard.PositiveMoney(request.OpeningFloat, "cash.float_invalid"),
                };
                await data.AddAsync(s, ct);
                // A zero float opens the shift without a seed movement.
                if (s.OpeningFloat > 0)
                {
                    // The seed takes the session's opening time, which ties it to the shift's
                    // start in the chronological list.
                    await data.AddAsync(new CashMovement
                    {
                        CashSessionId = s.Id, Type = CashMovementType.Seed, Method = PaymentMethod.Cash,
                        Amount = s.OpeningFloat, Concept = "Fondo inicial",
                        ByUserId = actor.UserId, OccurredUtc = s.OpenedUtc,
                    }, ct);
                }
                return s;
            }, ct);
        }
        catch (Exception e) when (tx.UniqueViolation(e) is not null)
        {
            // Otro turno se abrio a la vez en la misma caja: se responde como caja ya abierta.
            throw AlreadyOpen(register);
        }
        return ToDto(session, new Optional<CashRegister>(register));
    }

    /// <summary>Movimientos de un turno en orden cronologico, con su anulacion si la tiene.</summary>
    public async Task<List<CashMovementDto>> MovementsAsync(Guid sessionId, CancellationToken ct)
    {
        // Chronological order comes from OccurredUtc alone.
        var rows = await data.ListAsync(data.Query<CashMovement>()
            .Where(m => m.CashSessionId == sessionId).OrderBy(m => m.OccurredUtc), ct);
        var voids = (await data.ListAsync(data.Query<CashMovementVoid>()
            .Where(v => v.CashSessionId == sessionId), ct)).ToDictionary(v => v.CashMovementId);
        // Voids with no authoriser are left out, so the user lookup is skipped entirely when none
        // has one.
        var authorizerIds = voids.Values.Where(v => v.AuthorizedByUserId is not null)
            .Select(v => v.AuthorizedByUserId!.Value).Distinct().ToList();
        var authorizers = authorizerIds.Count == 0 ? new Dictionary<Guid, string>()
            : (await data.ListAsync(data.Query<User>().Where(u => authorizerIds.Contains(u.Id)), ct))
                .ToDictionary(u => u.Id, u => u.FullName);
        // The authoriser's name stays null when the void has no authoriser or that user is not
        // found.
        return rows.Select(m => new CashMovementDto(
            m.Id, m.Type, m.Method, m.Amount, m.Concept, m.ByUserId, m.OccurredUtc, m.SaleId, m.SaleNumber,
            null, null, null, null, null,
            voids.TryGetValue(m.Id, out var v)
                ? new CashMovementVoidInfoDto(v.ByUserId,
                    v.AuthorizedByUserId is { } aid && authorizers.TryGetValue(aid, out var an) ? an : null,
                    v.ReasonCode, v.Reason, v.UtcDate)
                : null)).ToList();
    }

}
