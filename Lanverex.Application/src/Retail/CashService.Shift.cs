/*
 * Runs a cash register shift: opening it under a register lock, recording cash entering or leaving
 * the drawer, and listing a shift's movements with any void and its approver. Opening refuses if
 * the register or the user already has an open shift, then writes the session and audit entries
 * and can pin the register to the terminal, all persisted by one save at the end. Outflows are
 * checked against the expected cash from the shift report and may need a second authorization.
 * Static helpers map entities to DTOs and decide which branches and registers a user may use.
 */
using Microsoft.Extensions.DependencyInjection;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanverex.Application.Reporting;

namespace Lanverex.Application.Retail;

/// <summary>
/// El turno de caja: apertura con su cuenta, entradas y salidas, arqueo y cierre, y el informe del
/// turno con el que se justifica la diferencia.
/// </summary>
public sealed partial class CashService
{
    /// <summary>Abre el turno en una caja.</summary>
    private async Task<CashSession> OpenAsync(Actor actor, CashRegister register, RegisteredTerminal? terminal, CashRegister? fixedRegister, OpenSessionRequest request, CancellationToken ct)
    {
        // The lock is taken before the open-session checks, so the check and the insert of the new
        // session happen while it is held.
        await data.LockAsync(register, ct);

        // A register can have at most one open session at a time.
        if (await data.AnyAsync(data.Query<CashSession>().Where(s => s.RegisterId == register.Id && s.Status == CashSessionStatus.Open), ct))
            throw AlreadyOpen(register);

        // Una persona atiende una sola caja: abrir otra la dejaría vigilando dos a la vez, y al final no se sabe
        // cuál de las dos es la suya en un arqueo.
        var own = await data.FirstOrDefaultAsync(data.Query<CashSession>()
            .Where(s => s.OpenedById == actor.UserId && s.Status == CashSessionStatus.Open)
            .Join(data.Query<CashRegister>(), s => s.RegisterId, r => r.Id, (s, r) => r.Name), ct);

        // own is the name of the register where the user already has an open shift, and it is
        // shown in the message.
        if (own is not null)
            throw AppException.Conflict("cash.user_has_session", $"Usted ya tiene abierto el turno de {own}. Ciérrelo en el equipo de esa caja antes de abrir {register.Name}.");

        // The returned value is recorded as the authorizer on the cash.opened audit entry.
        var tid = await guard.RequireAsync(actor, "cash.close", request.AuthorizationId, "cash.opened", ct);

        // The sales warehouse may be null when the branch has none.
        var session = new CashSession(register.Id, register.BranchId, await reference.SalesWarehouseOrNullAsync(register.BranchId, ct), actor.UserId, actor.DisplayName, request.OpeningAmount, clock.UtcNow);
        data.Add(session);

        audit.Add(new AuditEntry(clock.UtcNow, "cash.opened", actor.UserId, tid, actor.Terminal, $"{register.Name}, base {request.OpeningAmount:N0}"));

        // A zero opening amount writes only cash.opened; a drawer.opened entry with amount and
        // context is added only for a positive base.
        if (request.OpeningAmount > 0)
            audit.Add(new AuditEntry(clock.UtcNow, "drawer.opened", actor.UserId, null, actor.Terminal,
                $"Apertura del turno, base {request.OpeningAmount:N0}")
                .With(AuditPlaces.Context(new(register.Id, session.Id, register.BranchId),
                    amount: request.OpeningAmount, reason: "Apertura del turno")));

        // Only a known terminal that is not fixed to a register gets this register assigned to it.
        if (terminal is not null && fixedRegister is null)
        {
            terminal.AssignRegister(register.Id);
            audit.Add(new AuditEntry(clock.UtcNow, "terminals.register_assigned", actor.UserId, null, actor.Terminal, $"{terminal.Name}: {register.Name}"));
        }

        // Nothing added above reaches storage until this single save.
        await uow.SaveChangesAsync(ct);
        return session;
    }

    /// <summary>Registra un movimiento de efectivo: una salida o una entrada.</summary>
    private async Task<CashMovementDto> AddMovementAsync(Actor actor, Guid sessionId, CashMovementRequest request, string reason, CashConcept concept, CancellationToken ct)
    {
        // Outflows lock the session because they are compared with the expected cash; inflows only
        // need the session to be open.
        var session = request.Flow == CashFlow.Out
            ? await LockOpenAsync(sessionId, ct)
            : await RequireOpenAsync(sessionId, ct);

        var auth = await guard.RequireAsync(actor, "cash.movements", request.AuthorizationId, "cash.movement", ct);

        // Una salida que deja el cajón por debajo de lo que debería haber la firma quien puede: no quien digita.
        if (request.Flow == CashFlow.Out)
        {
            // Negative expected cash counts as zero, so with an expected -500 any positive outflow
            // needs approval. With 300,000 expected, an outflow of 350,000 goes to the check
            // below, and one of 300,000 does not.
            var expected = Math.Max(0, (await BuildReportAsync(session, ct)).ExpectedCash);
            if (request.Amount > expected)
            {
                // Holding cash.over-expected or supplying an overdraw authorization lets the
                // outflow continue; the message shows the expected amount only to users allowed to
                // see it.
                if (!actor.Has("cash.over-expected") && request.OverdrawAuthorizationId is null)
                    throw AppException.Forbidden("cash.over_expected", CanSeeExpected(actor)
                        ? $"En el cajón debería haber {expected:N0} y la salida es de {request.Amount:N0}. Un supervisor debe autorizarla."
                        : $"La salida de {request.Amount:N0} es mayor que el efectivo del cajón. Un supervisor debe autorizarla.");

                var over = await guard.RequireAsync(actor, "cash.over-expected", request.OverdrawAuthorizationId, "cash.movement", ct);
                // The movement's own authorization is kept when present; otherwise the overdraw
                // approver is recorded.
                auth ??= over;
            }
        }

        // request.Flow is cast directly to the movement type, so both enums are used with the same
        // underlying values.
        var movement = new CashMovement(session.Id, (CashMovementType)request.Flow, request.Amount, reason,
            actor.UserId, actor.DisplayName, clock.UtcNow);

        movement.SetConcept(concept, request.ThirdPartyDocument, request.ThirdPartyName);

        data.Add(movement);

        var what = request.Flow == CashFlow.In ? "Entrada" : "Salida";
        // For example: "Salida 50,000 (Proveedor): pago, a nombre de X"; the third-party part is
        // omitted when there is no name.
        var detail = $"{what} {request.Amount:N0} ({concept.Name}): {reason}{(movement.ThirdPartyName is null ? "" : $", a nombre de {movement.ThirdPartyName}")}";

        var places = await AuditPlaces.ForSessionAsync(data, session.Id, ct);
        audit.Add(new AuditEntry(clock.UtcNow, "cash.movement", actor.UserId, auth, actor.Terminal, detail));

        // Each movement writes two audit entries: the cash.movement record and a drawer.opened
        // entry carrying the session's places, amount and reason.
        audit.Add(new AuditEntry(clock.UtcNow, "drawer.opened", actor.UserId, auth, actor.Terminal, detail)
            .With(AuditPlaces.Context(places, amount: request.Amount, reason: $"{what} de efectivo: {reason}")));

        await uow.SaveChangesAsync(ct);
        return new CashMovementDto(movement.Id, request.Flow, movement.Amount, movement.Reason, movement.UserName, movement.OccurredUtc, Concept: movement.ConceptName, ThirdParty: movement.ThirdPartyName);
    }

    /// <summary>Los movimientos de un turno, con su anulación cuando la tienen.</summary>
    public async Task<IReadOnlyList<CashMovementDto>> ListMovementsAsync(Guid sessionId, CancellationToken ct)
    {
        // Newest movements come first.
        var movements = await data.ListAsync(data.Query<CashMovement>().Where(m => m.CashSessionId == sessionId).OrderByDescending(m => m.OccurredUtc), ct);

        // Voids are keyed by movement id; ToDictionary throws if one movement has more than one
        // void.
        var voids = (await data.ListAsync(data.Query<CashMovementVoid>().Where(v => v.CashSessionId == sessionId), ct))
            .ToDictionary(v => v.CashMovementId);

        // Only voids with an authorizer are looked up; an authorizer missing from the users query
        // yields a null name.
        var authorizerIds = voids.Values.Where(v => v.AuthorizedById is not null).Select(v => v.AuthorizedById!.Value).ToList();
        var authorizers = (await data.ListAsync(data.Query<User>().Where(u => authorizerIds.Contains(u.Id)), ct))
            .ToDictionary(u => u.Id, u => u.DisplayName);

        return movements.Select(m => new CashMovementDto(m.Id, (CashFlow)m.Type, m.Amount, m.Reason, m.UserName, m.OccurredUtc, m.Automatic,
                voids.TryGetValue(m.Id, out var v)
                    ? new CashMovementVoidDto(v.Reason, v.UserName, v.AuthorizedById is { } by ? authorizers.GetValueOrDefault(by) : null, v.VoidedUtc)
                    : null,
                m.ConceptName, m.ThirdPartyName))
            .ToList();
    }

    /// <summary>Lo cobrado en efectivo en una venta, con el signo de la venta.</summary>
    private static decimal CashOf(Sale s) =>
        s.Sign * s.Payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount);

    /// <summary>
    /// An empty currency is returned as null.
    /// </summary>
    private static CashCountDto ToDto(CashSessionCount c) =>
        new((PayMethod)c.Method, c.Expected, c.Counted, c.Difference, c.Currency.Length != 0 ? c.Currency : null);

    /// <summary>
    /// Registers are compared by Id only.
    /// </summary>
    private static bool IsFixedRegister(CashRegister r, CashRegister fixedRegister) => r.Id == fixedRegister.Id;

    /// <summary>
    /// The branch name is null when the branch is not in the dictionary.
    /// </summary>
    private static RegisterDto ToDto(CashRegister r, IReadOnlyDictionary<Guid, string> branches) =>
        new(r.Id, r.Code, r.Name, r.BranchId, branches.GetValueOrDefault(r.BranchId), (FiscalChannelKind)r.FiscalChannel);

    /// <summary>Una sede activa que el usuario puede usar; sin sedes asignadas, puede usarlas todas.</summary>
    private static bool CanUse(User? user, Branch b) =>
        b.IsActive && (user?.BranchIds == null || user.CanUseBranch(b.Id));

    /// <summary>
    /// Unlike the branch overload, this does not check that anything is active; a null user or one
    /// without assigned branches may use every register.
    /// </summary>
    private static bool CanUse(User? user, CashRegister r) =>
        user?.BranchIds == null || user.CanUseBranch(r.BranchId);
}
