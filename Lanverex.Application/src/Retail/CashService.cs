/*
 * Runs the cash side of a till shift: opening the drawer to count, listing and voiding manual cash
 * movements, producing the shift report, closing the shift and listing cash concepts. Public
 * methods check the actor's rights before touching data. Those that change data stage entities and
 * audit entries through the data store and audit log, then commit them with one unit-of-work save.
 * Closing runs inside a transaction that locks the session, refuses to close while a sale with
 * lines is pending, records expected and counted amounts per payment method with a new Z number,
 * and stores the counted denominations.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Countries;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

public sealed partial class CashService
{
    /// <summary>
    /// Collaborators set once by the constructor; data reads and stages entities, uow commits them,
    /// and tx wraps the close so its reads and writes form one unit.
    /// </summary>
    private IDataStore data;
    private IUnitOfWork uow;
    private ITransactionRunner tx;
    private INumberAllocator numbers;
    private IAuditLog audit;
    private IClock clock;
    private AuthorizationGuard guard;
    private ReferenceData reference;
    private IModuleGate modules;

    public const string ConceptSaved = "cash.concept_saved";
    /// <summary>
    /// OpenDrawerToCountAsync also searches the audit log for this exact text, so changing it makes
    /// earlier count openings invisible and the next opening counts as a first one again.
    /// </summary>
    private const string CountReason = "Conteo del cierre";
    private const string RecountReason = "Otra apertura para el conteo del cierre";

    public CashService(IDataStore data, IUnitOfWork uow, ITransactionRunner tx, INumberAllocator numbers,
        IAuditLog audit, IClock clock, AuthorizationGuard guard, ReferenceData reference, IModuleGate modules)
    {
        this.data = data;
        this.uow = uow;
        this.tx = tx;
        this.numbers = numbers;
        this.audit = audit;
        this.clock = clock;
        this.guard = guard;
        this.reference = reference;
        this.modules = modules;
    }

    /// <summary>The active register this device is bound to, or null when the
    /// device has none.</summary>
    private async Task<CashRegister?> DeviceRegisterAsync(Actor actor, CancellationToken ct)
    {
        // A device without a terminal id, a terminal with no register, or a register that is
        // inactive or soft-deleted all yield null.
        if (actor.TerminalId is not { } terminalId) { return null; }
        var assigned = await data.FirstOrDefaultAsync(
            data.Query<RegisteredTerminal>().Where(t => t.Id == terminalId).Select(t => t.RegisterId), ct);
        return assigned is null ? null : await data.FirstOrDefaultAsync(
            data.Query<CashRegister>().Where(r => r.Id == assigned && r.IsActive && r.DeletedUtc == null), ct);
    }

    private static AppException AlreadyOpen(CashRegister register) =>
        AppException.Conflict("cash.already_open", $"{register.Name} ya tiene un turno abierto.");

    /// <summary>
    /// The lock is taken before IsOpen is tested, so the open check runs on the locked session
    /// rather than on the first read.
    /// </summary>
    private async Task<CashSession> LockOpenAsync(Guid sessionId, CancellationToken ct)
    {
        var session = await data.FirstOrDefaultAsync(
            data.Query<CashSession>().Where(s => s.Id == sessionId), ct)
            ?? throw AppException.NotFound("cash.session_not_found", "Turno no encontrado.");

        await data.LockAsync(session, ct);
        if (!session.IsOpen)
        {
            throw AppException.Conflict("cash.session_closed",
                "El turno de caja está cerrado. Abra la caja para registrar la salida.");
        }

        return session;
    }

    /// <summary>The first opening to count the drawer is only logged; any
    /// further one needs the no-sale right or a supervisor's code.</summary>
    public async Task OpenDrawerToCountAsync(Actor actor, Guid sessionId,
        OpenDrawerRequest request, CancellationToken ct = default)
    {
        // Either the close right or the sell right is enough; Require is reached only when both
        // are missing, and it reports cash.close as the missing right.
        if (!actor.Has("cash.close") && !actor.Has("sales.create")) { actor.Require("cash.close"); }

        var session = await RequireOpenAsync(sessionId, ct);
        // Saved alongside every targeted entry so this log is selectable by
        // sucursal/empresa on its own rather than only by joining outward.
        var place = await AuditPlaces.ForSessionAsync(data, session.Id, ct);
        // Earlier count openings are found in the audit log: an entry for this session with action
        // drawer.opened and the CountReason text.
        var alreadyOpened = await data.AnyAsync(data.Query<AuditEntry>().Where(a =>
            a.CashSessionId == session.Id && a.Action == "drawer.opened"
            && a.Reason == CountReason), ct);

        // Only the first count opening goes through without authorization and is logged with no
        // authorizer; every later one needs the guard to return an authorizer for the no-sale
        // right.
        if (!alreadyOpened)
        {
            audit.Add(new AuditEntry(clock.UtcNow, "drawer.opened", actor.UserId,
                null, actor.Terminal, CountReason)
                .With(AuditPlaces.Context(place, null, null, null, null, CountReason)));
        }
        else
        {
            var authorizedBy = await guard.RequireAsync(actor, "drawer.open-no-sale",
                request.AuthorizationId, "drawer.open_no_sale", ct);

            audit.Add(new AuditEntry(clock.UtcNow, "drawer.open_no_sale", actor.UserId,
                authorizedBy, actor.Terminal, RecountReason)
                .With(AuditPlaces.Context(place, null, null, null, null, RecountReason)));
        }

        // Nothing is written until this save, so a failed authorization leaves no audit entry
        // behind.
        await uow.SaveChangesAsync(ct);
    }

    public async Task<CashMovementsDto> GetMovementsAsync(
        Actor actor, Guid sessionId, CancellationToken ct = default)
    {
        if (!actor.Has("sales.create")) { actor.Require("cash.close"); }

        var session = await data.FirstOrDefaultAsync(
            data.Query<CashSession>().Where(s => s.Id == sessionId), ct)
            ?? throw AppException.NotFound("cash.session_not_found", "Turno no encontrado.");

        var rows = await ListMovementsAsync(session.Id, ct);
        // Voided movements stay in the returned rows but are left out of the totals; entries of
        // 100 in, 40 out and a voided 30 in give totals of 100 and 40 with all three rows listed.
        var countable = rows.Where(m => m.Void is null).ToList();

        return new CashMovementsDto(
            session.OpeningAmount,
            countable.Where(m => m.Flow == CashFlow.In).Sum(m => m.Amount),
            countable.Where(m => m.Flow == CashFlow.Out).Sum(m => m.Amount), rows);
    }

    public async Task<CashMovementDto> VoidMovementAsync(
        Actor actor, Guid sessionId, Guid movementId, VoidCashMovementRequest request,
        CancellationToken ct = default)
    {
        if (!actor.Has("sales.create")) { actor.Require("cash.close"); }
        // Whitespace-only reasons are rejected too, so the trimmed reason in the audit text is
        // never empty.
        if (string.IsNullOrWhiteSpace(request.Reason))
        {
            throw new AppException(AppErrorKind.Validation, "cash.void_reason_required",
                "Indique por qué se anula.");
        }

        var session = await RequireOpenAsync(sessionId, ct);
        var movement = await data.FirstOrDefaultAsync(data.Query<CashMovement>()
            .Where(m => m.Id == movementId && m.CashSessionId == session.Id), ct)
            ?? throw AppException.NotFound("cash.movement_not_found", "Movimiento no encontrado en este turno.");

        // Movements created by another document cannot be voided here; that document has to be
        // voided instead.
        if (movement.Automatic)
        {
            throw AppException.Conflict("cash.movement_automatic",
                "Este movimiento lo generó otro documento. Anule ese documento para deshacerlo.");
        }
        // A movement can carry at most one void record; a second attempt is refused before
        // authorization is asked for.
        if (await data.AnyAsync(data.Query<CashMovementVoid>()
            .Where(v => v.CashMovementId == movement.Id), ct))
        {
            throw AppException.Conflict("cash.movement_already_voided", "Ese movimiento ya está anulado.");
        }

        var authorizedBy = await guard.RequireAsync(actor, "cash.close", request.AuthorizationId,
            "cash.movement_voided", ct);

        data.Add(new CashMovementVoid(movement.Id, session.Id, request.Reason,
            actor.UserId, actor.DisplayName, authorizedBy, clock.UtcNow));

        // The audit text keeps the movement's direction, amount, owner, original reason and the
        // void reason in one readable line.
        audit.Add(new AuditEntry(clock.UtcNow, "cash.movement_voided", actor.UserId, authorizedBy, actor.Terminal,
            $"Anulada {(movement.Type == CashMovementType.In ? "entrada" : "salida")} {movement.Amount:N0}" +
            $" de {movement.UserName} ({movement.Reason}): {request.Reason.Trim()}")
            .With(AuditPlaces.Context(await AuditPlaces.ForSessionAsync(data, session.Id, ct),
                movement.UserId, movement.UserName, movement.Amount, null, request.Reason)));
        await uow.SaveChangesAsync(ct);

        // The list is read again after the save so the returned row carries its new void details.
        return (await ListMovementsAsync(session.Id, ct)).First(m => m.Id == movement.Id);
    }

    public async Task<CashReportDto> ReportAsync(Actor actor, Guid sessionId, CancellationToken ct = default)
    {
        var session = await data.FirstOrDefaultAsync(
            data.Query<CashSession>().Where(s => s.Id == sessionId), ct)
            ?? throw AppException.NotFound("cash.session_not_found", "Turno no encontrado.");

        // An open session asks for the X-report right and a closed one for the expected-amounts
        // right; reports.view skips both checks.
        var permission = session.IsOpen ? "cash.report-x" : "cash.view-expected";
        if (!actor.Has("reports.view")) { actor.Require(permission); }

        return await BuildReportAsync(session, ct);
    }

    public async Task<CashReportDto> CloseAsync(
        Actor actor, Guid sessionId, CloseSessionRequest request, CancellationToken ct = default)
    {
        if (!actor.Has("cash.close") && !actor.Has("sales.create"))
        {
            actor.Require("cash.close");
        }

        // The denomination summary depends only on the request, so it is built before the
        // transaction starts.
        var breakdown = DescribeDenominations(request);

        await tx.RunAsync(async () =>
        {
            // Locking the session id before the open check makes a second close of the same
            // session wait and then fail as already closed.
            await data.LockIdAsync<CashSession>(sessionId, ct, false);

            var session = await RequireOpenAsync(sessionId, ct);
            var authorizedBy = await guard.RequireAsync(actor, "cash.close", request.AuthorizationId,
                "cash.closed", ct);

            // An empty ticket is the UI's way of opening the next sale while
            // another is still at the payment prompt. Counting it as unsold
            // work would make every busy till refuse to close.
            var pending = await data.ListAsync(data.Query<SaleDraft>()
                .Where(d => d.CashSessionId == session.Id && d.Status == DraftStatus.Active), ct);
            // Drafts with no lines and drafts tied to a dining order do not block the close; only
            // the others count as sales in progress.
            var unsold = pending.Where(d => d.Lines.Count > 0 && d.DiningOrderId is null).ToList();

            if (unsold.Count > 0)
            {
                // Each seller is named once even when they own several blocking drafts.
                var userIds = unsold.Select(d => d.UserId).Distinct().ToList();
                var names = await data.ListAsync(data.Query<User>()
                    .Where(u => userIds.Contains(u.Id)).Select(u => u.DisplayName), ct);

                throw AppException.Conflict("cash.sale_in_progress",
                    unsold.Count == 1
                        ? $"Hay una venta en curso de {string.Join(", ", names)} con {unsold[0].Lines.Count} " +
                          $"{(unsold[0].Lines.Count == 1 ? "producto" : "productos")}. Cóbrela, déjela en " +
                          "espera o descártela antes de cerrar."
                        : $"Hay {unsold.Count} ventas en curso ({string.Join(", ", names)}). " +
                          "Cóbrelas, déjelas en espera o descártelas antes de cerrar.");
            }

            // Open tickets are cleared with the close.
            foreach (var draft in pending) { data.Remove(draft); }

            // The report is built after the drafts are staged for removal, but before anything is
            // saved.
            var report = await BuildReportAsync(session, ct);

            // Transfers are settled within the close itself, so the counted
            // amount defaults to what was expected — a place that does not
            // keep the money in the drawer never produces a phantom surplus.
            var transferNet = report.ByMethod
                .Where(m => m.Method == PayMethod.Transfer).Sum(m => (decimal?)m.Net) ?? 0m;

            // Card expected is the report's net for card payments, or 0 when there is no card row.
            var expected = new Dictionary<PaymentMethod, decimal>
            {
                [PaymentMethod.Cash] = report.ExpectedCash,
                [PaymentMethod.Card] = report.ByMethod.Where(m => m.Method == PayMethod.Card).Sum(m => (decimal?)m.Net) ?? 0m
            };
            var counted = new Dictionary<PaymentMethod, decimal>
            {
                [PaymentMethod.Cash] = request.CountedCash,
                [PaymentMethod.Card] = request.CountedCard
            };

            // Transfers join the close only when something came in or was counted.
            if (transferNet != 0m || request.CountedTransfer.HasValue)
            {
                expected[PaymentMethod.Transfer] = transferNet;
                // With no transfer count in the request, counted equals expected; a transfer net
                // of 500 and no count records 500 against 500, a difference of 0.
                counted[PaymentMethod.Transfer] = request.CountedTransfer ?? transferNet;
            }

            // Closing takes its Z number from the Z report series.
            var zNumber = await numbers.NextAsync(SeriesKind.ZReport, ct);
            // Foreign-currency counts are computed from the report and the request; their
            // differences are added to the audit text below.
            var currencies = await ForeignCountsAsync(report, request, ct);

            // Fiscal Z data is set only when either value was sent, so a close without it leaves
            // the session's values untouched.
            if (request.FiscalZNumber is not null || request.FiscalMachineSerial is not null)
            {
                session.SetFiscalZ(request.FiscalZNumber, request.FiscalMachineSerial);
            }

            session.Close(actor.UserId, actor.DisplayName, clock.UtcNow, expected, counted, zNumber,
                request.Notes, currencies);

            foreach (var denomination in CountedDenominations(request))
            {
                // Each counted denomination is stored as its own row tied to the session.
                data.Add(new CashSessionDenomination(session.Id, denomination.Value, denomination.Quantity, ""));
            }

            // Only cash goes into the audit difference: expected 1,000 and counted 950 give -50.
            var difference = request.CountedCash - report.ExpectedCash;
            var perCurrency = string.Concat(currencies.Select(f =>
                $"; {f.Currency} esperado {f.Expected:N2}, contado {f.Counted:N2}, diferencia {f.Counted - f.Expected:N2}"));

            audit.Add(new AuditEntry(clock.UtcNow, "cash.closed", actor.UserId, authorizedBy, actor.Terminal,
                $"{zNumber}: efectivo esperado {report.ExpectedCash:N0}, contado {request.CountedCash:N0}, " +
                $"diferencia {difference:N0}{perCurrency}{breakdown}"));
            await uow.SaveChangesAsync(ct);
            return 0;
        }, ct);

        // The session is read again after the transaction commits so the report reflects the
        // closed state.
        var closed = await data.FirstOrDefaultAsync(
            data.Query<CashSession>().Where(s => s.Id == sessionId), ct);
        var result = await BuildReportAsync(closed!, ct);

        // The same figures the report prints, but a caller without the
        // expected-amounts rights never sees them back.
        return CanSeeExpected(actor) ? result : Blind(result);
    }

    /// <summary>Active concepts for the pickers. Fails before touching data
    /// when the caller may neither sell nor close.</summary>
    public async Task<IReadOnlyList<CashConceptDto>> GetActiveConceptsAsync(
        Actor actor, CancellationToken ct = default)
    {
        if (!actor.Has("sales.create")) { actor.Require("cash.close"); }

        // Only active concepts are returned, for the pickers.
        return await ComposeConceptDtosAsync(c => c.IsActive, ct);
    }

    public async Task<IReadOnlyList<CashConceptDto>> GetConceptsAsync(
        Actor actor, CancellationToken ct = default)
    {
        // The full list, including inactive concepts, needs the settings right, with no fallback
        // to selling or closing rights.
        actor.Require("settings.manage");

        return await ComposeConceptDtosAsync(_ => true, ct);
    }

}
