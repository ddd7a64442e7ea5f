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
    /// This text is written as the audit reason and is also the key OpenDrawerToCountAsync searches
    /// for.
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

    public async Task<PosContextDto> GetContextAsync(
        Actor actor, Guid? registerId, CancellationToken ct = default)
    {
        if (!actor.Has("sales.create"))
        {
            actor.Require("cash.close");
        }

        // Only active, undeleted registers are listed. They are sorted by name in memory after
        // loading.
        var everyone = (await data.ListAsync(data.Query<CashRegister>()
            .Where(r => r.IsActive && r.DeletedUtc == null), ct))
            .OrderBy(r => r.Name).ToList();
        var device = await DeviceRegisterAsync(actor, ct);
        // A device bound to a register overrides the requested id. An unknown or missing id falls
        // back to the first active register by name, and with no active registers both the
        // register and the session are null.
        var register = device ?? everyone.FirstOrDefault(r => r.Id == registerId)
                       ?? everyone.FirstOrDefault();

        var session = register is null ? null : await data.FirstOrDefaultAsync(
            data.Query<CashSession>().Where(s => s.RegisterId == register.Id && s.Status == CashSessionStatus.Open), ct);

        string? owner = null;
        if (session is not null)
        {
            owner = (await data.FirstOrDefaultAsync(data.Query<User>().Where(u => u.Id == session.OpenedByUserId)
                .Select(u => u.DisplayName), ct))!;
        }

        return new PosContextDto(
            everyone.Select(r => r.ToDto()).ToList(), register?.Id,
            session is null ? null : new CashSessionDto(
                session.Id, session.RegisterId, session.OpenedByUserId, owner, session.OpenedAtUtc,
                null, session.OpeningAmount),
            SeesExpected: actor.Has("cash.close"), IsAssigned: device is not null);
    }

    /// <summary>The active register this device is bound to, or null when the
    /// device has none.</summary>
    private async Task<CashRegister?> DeviceRegisterAsync(Actor actor, CancellationToken ct)
    {
        // Actors without a terminal are never tied to a register.
        if (actor.TerminalId is not { } terminalId) { return null; }
        var assigned = await data.FirstOrDefaultAsync(
            data.Query<RegisteredTerminal>().Where(t => t.Id == terminalId).Select(t => t.RegisterId), ct);
        // A terminal bound to an inactive or deleted register counts as unbound, so the requested
        // register is used and IsAssigned is false.
        return assigned is null ? null : await data.FirstOrDefaultAsync(
            data.Query<CashRegister>().Where(r => r.Id == assigned && r.IsActive && r.DeletedUtc == null), ct);
    }

    public async Task<CashSessionDto> OpenAsync(
        Actor actor, OpenSessionRequest request, CancellationToken ct = default)
    {
        actor.Require("cash.open");

        var register = await data.FirstOrDefaultAsync(
            data.Query<CashRegister>().Where(r => r.Id == request.RegisterId && r.IsActive), ct)
                       ?? throw AppException.NotFound("cash.register_not_found", "Caja no encontrada.");

        // The session and its opening time are created before the transaction. The retry in the
        // catch calls OpenAsync again and builds a fresh one.
        var session = new CashSession(register.Id, actor.UserId, clock.UtcNow, request.OpeningAmount);

        // Two terminals can prove "none open" at the same instant; the unique
        // index is the only race-proof referee.
        try
        {
            return await tx.RunAsync(async () =>
            {
                if (await data.AnyAsync(data.Query<CashSession>().Where(s => s.RegisterId == register.Id
                            && s.Status == CashSessionStatus.Open), ct))
                {
                    // This is an AppException, not a ConcurrencyException, so it skips the catch
                    // below. The caller gets the plain conflict without the holder's name or
                    // session id.
                    throw AlreadyOpen(register);
                }

                // The number appears only in the audit text. It is taken inside the transaction,
                // after the no-open check has passed.
                var number = await numbers.NextAsync(SeriesKind.CashSession, ct);
                data.Add(session);
                audit.Add(new AuditEntry(clock.UtcNow, "cash.opened", actor.UserId, null,
                    actor.Terminal, $"{register.Name} ({number}) — fondo {request.OpeningAmount:N0}")
                    .With(AuditPlaces.Context(register.Name, register.BranchId, session.Id, register.CompanyId)));
                await uow.SaveChangesAsync(ct);
                return new CashSessionDto(session.Id, session.RegisterId, session.OpenedByUserId,
                    actor.DisplayName, session.OpenedAtUtc, null, session.OpeningAmount);
            }, ct);
        }
        catch (ConcurrencyException)
        {
            // This read runs outside the failed transaction and sees whichever session won the
            // race.
            var existing = await data.FirstOrDefaultAsync(
                data.Query<CashSession>().Where(s => s.RegisterId == register.Id
                    && s.Status == CashSessionStatus.Open), ct);

            // The insert lost the race and the winner has closed by now:
            // opening again is safe, and the operator should not have to retry.
            if (existing is null)
            {
                return await OpenAsync(actor, request, ct);
            }

            var owner = await data.FirstOrDefaultAsync(data.Query<User>().Where(u => u.Id == existing.OpenedByUserId)
                .Select(u => u.DisplayName), ct);

            // The conflict carries the winning session's id and its opener, so the client can say
            // who holds the till. The opener may be null if the user row is gone.
            throw new ConflictException("cash.already_open",
                $"{register.Name} ya tiene un turno abierto" + (owner is null ? "." : $" por {owner}."))
                .With(new { SessionId = existing.Id, OpenedBy = owner });
        }
    }

    private static AppException AlreadyOpen(CashRegister register) =>
        AppException.Conflict("cash.already_open", $"{register.Name} ya tiene un turno abierto.");

    public async Task<CashMovementDto> AddMovementAsync(
        Actor actor, Guid sessionId, CashMovementRequest request, CancellationToken ct = default)
    {
        actor.Require("cash.move");
        // The direction comes from Flow, not from the sign, so the amount must be strictly
        // positive.
        if (request.Amount <= 0)
        {
            throw new AppException(AppErrorKind.Validation, "cash.amount_invalid",
                "El importe debe ser mayor a cero.");
        }

        // The reason is trimmed before both the check and storage, so a whitespace-only reason is
        // rejected.
        var reason = request.Reason?.Trim();
        if (string.IsNullOrEmpty(reason))
        {
            throw new AppException(AppErrorKind.Validation, "cash.reason_required",
                "Indique el motivo del movimiento.");
        }

        // Anything that is not income is an outcome.
        var income = request.Flow == CashFlow.Income;
        var type = income ? CashMovementType.Income : CashMovementType.Outcome;

        // A concept that no longer exists would orphan the report's grouping,
        // and one that has since flipped its output contradicts the row's sign.
        if (request.ConceptId is { } conceptId)
        {
            // An inactive concept is treated as missing. The direction check compares the
            // concept's current Output with the requested flow.
            var concept = await data.FirstOrDefaultAsync(
                data.Query<CashConcept>().Where(c => c.Id == conceptId && c.IsActive), ct)
                ?? throw AppException.NotFound(null, "Concepto no encontrado.");
            var wantedOutput = income ? CashConceptOutput.Income : CashConceptOutput.Outcome;
            if (concept.Output != wantedOutput)
            {
                throw new AppException(AppErrorKind.Validation, "cash.concept_direction_changed",
                    $"Ese concepto ya no aplica a {(income ? "ingresos" : "egresos")}.");
            }
        }

        // The lock is taken only after every request check passes. Within it, the open check runs
        // while the row is held.
        var session = await LockOpenAsync(sessionId, ct);

        // Anyone with the base permission — a cashier included — keeps the
        // normal self-or-supervisor rule.
        var authorized = request.AuthorizationId.HasValue && !actor.Has("cash.move");

        var authorizedBy = await guard.RequireAsync(actor, "cash.move", request.AuthorizationId,
            authorized ? "cash.movement_authorized" : null, ct);

        var movement = new CashMovement(session.Id, actor.UserId, actor.DisplayName, type, reason,
            request.Amount, clock.UtcNow, request.ConceptId, authorizedBy, actor.Terminal, request.Flow,
            request.PayMethod);

        data.Add(movement);
        audit.Add(new AuditEntry(clock.UtcNow, "cash.movement_added", actor.UserId,
            authorizedBy, actor.Terminal, $"{request.Flow} {request.Amount:N0}: {reason}")
            .With(await AuditPlaces.ForSessionAsync(data, session.Id, ct)));
        await uow.SaveChangesAsync(ct);

        // The returned row is built from the request, so ConceptName is null and there is no void
        // summary.
        return new CashMovementDto(movement.Id, session.Id, actor.UserId, actor.DisplayName, type,
            reason, request.Amount, movement.PerformedAtUtc, request.ConceptId, null, authorizedBy,
            actor.Terminal, request.PayMethod, request.Flow);
    }

    private async Task<CashSession> LockOpenAsync(Guid sessionId, CancellationToken ct)
    {
        var session = await data.FirstOrDefaultAsync(
            data.Query<CashSession>().Where(s => s.Id == sessionId), ct)
            ?? throw AppException.NotFound("cash.session_not_found", "Turno no encontrado.");

        // The IsOpen test follows the lock so that it is made on the locked row.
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
        if (!actor.Has("cash.close") && !actor.Has("sales.create")) { actor.Require("cash.close"); }

        var session = await RequireOpenAsync(sessionId, ct);
        // Saved alongside every targeted entry so this log is selectable by
        // sucursal/empresa on its own rather than only by joining outward.
        var place = await AuditPlaces.ForSessionAsync(data, session.Id, ct);
        // The audit log is the only record of whether the drawer was already opened for counting.
        // The lookup matches on CountReason, so rewording that constant makes every session that
        // was logged under the old text get a plain first opening again.
        var alreadyOpened = await data.AnyAsync(data.Query<AuditEntry>().Where(a =>
            a.CashSessionId == session.Id && a.Action == "drawer.opened"
            && a.Reason == CountReason), ct);

        if (!alreadyOpened)
        {
            audit.Add(new AuditEntry(clock.UtcNow, "drawer.opened", actor.UserId,
                null, actor.Terminal, CountReason)
                .With(AuditPlaces.Context(place, null, null, null, null, CountReason)));
        }
        else
        {
            // Later openings are written as drawer.open_no_sale with RecountReason, so they never
            // match the lookup above. Only the first opening per session stays free of the no-sale
            // right or a supervisor's code.
            var authorizedBy = await guard.RequireAsync(actor, "drawer.open-no-sale",
                request.AuthorizationId, "drawer.open_no_sale", ct);

            audit.Add(new AuditEntry(clock.UtcNow, "drawer.open_no_sale", actor.UserId,
                authorizedBy, actor.Terminal, RecountReason)
                .With(AuditPlaces.Context(place, null, null, null, null, RecountReason)));
        }

        await uow.SaveChangesAsync(ct);
    }

    public async Task<CashMovementsDto> GetMovementsAsync(
        Actor actor, Guid sessionId, CancellationToken ct = default)
    {
        if (!actor.Has("sales.create")) { actor.Require("cash.close"); }

        var session = await data.FirstOrDefaultAsync(
            data.Query<CashSession>().Where(s => s.Id == sessionId), ct)
            ?? throw AppException.NotFound("cash.session_not_found", "Turno no encontrado.");

        var rows = await LoadMovementsAsync(session.Id, ct);
        // Voided rows are still returned for display but are left out of both totals. An empty
        // session gives totals of 0.
        var countable = rows.Where(m => m.Void is null).ToList();

        return new CashMovementsDto(
            session.OpeningAmount,
            countable.Where(m => m.Flow == CashFlow.Income).Sum(m => m.Amount),
            countable.Where(m => m.Flow == CashFlow.Outcome).Sum(m => m.Amount), rows);
    }

    public async Task<CashMovementDto> VoidMovementAsync(
        Actor actor, Guid sessionId, Guid movementId, VoidCashMovementRequest request,
        CancellationToken ct = default)
    {
        if (!actor.Has("sales.create")) { actor.Require("cash.close"); }
        if (string.IsNullOrWhiteSpace(request.Reason))
        {
            throw new AppException(AppErrorKind.Validation, "cash.void_reason_required",
                "Indique por qué se anula.");
        }

        var session = await RequireOpenAsync(sessionId, ct);
        var movement = await data.FirstOrDefaultAsync(data.Query<CashMovement>()
            .Where(m => m.Id == movementId && m.CashSessionId == session.Id), ct)
            ?? throw AppException.NotFound("cash.movement_not_found", "Movimiento no encontrado en este turno.");

        // Automatic movements belong to another document and are undone only by voiding that
        // document.
        if (movement.Automatic)
        {
            throw AppException.Conflict("cash.movement_automatic",
                "Este movimiento lo generó otro documento. Anule ese documento para deshacerlo.");
        }
        // At most one void may exist per movement. LoadMovementsAsync builds a dictionary keyed by
        // movement id, and a second void would make that throw.
        if (await data.AnyAsync(data.Query<CashMovementVoid>()
            .Where(v => v.CashMovementId == movement.Id), ct))
        {
            throw AppException.Conflict("cash.movement_already_voided", "Ese movimiento ya está anulado.");
        }

        // Voiding requires cash.close or a supervisor's authorization, even though viewing only
        // needs sales.create.
        var authorizedBy = await guard.RequireAsync(actor, "cash.close", request.AuthorizationId,
            "cash.movement_voided", ct);

        data.Add(new CashMovementVoid(movement.Id, session.Id, request.Reason,
            actor.UserId, actor.DisplayName, authorizedBy, clock.UtcNow));

        audit.Add(new AuditEntry(clock.UtcNow, "cash.movement_voided", actor.UserId, authorizedBy, actor.Terminal,
            $"Anulada {(movement.Type == CashMovementType.Income ? "entrada" : "salida")} {movement.Amount:N0}" +
            $" de {movement.UserName} ({movement.Reason}): {request.Reason.Trim()}")
            .With(AuditPlaces.Context(await AuditPlaces.ForSessionAsync(data, session.Id, ct),
                movement.UserId, movement.UserName, movement.Amount, null, request.Reason)));
        await uow.SaveChangesAsync(ct);

        // The row is reloaded so the response includes the void summary just written.
        return (await LoadMovementsAsync(session.Id, ct)).First(m => m.Id == movement.Id);
    }

    private async Task<List<CashMovementDto>> LoadMovementsAsync(Guid sessionId, CancellationToken ct)
    {
        var movements = (await data.ListAsync(
            data.Query<CashMovement>().Where(m => m.CashSessionId == sessionId), ct))
            .OrderBy(m => m.PerformedAtUtc).ToList();

        var ids = movements.Select(m => m.Id).ToList();
        // ToDictionary throws on a duplicate CashMovementId. The single-void rule in
        // VoidMovementAsync keeps keys unique.
        var voids = (await data.ListAsync(
            data.Query<CashMovementVoid>().Where(v => ids.Contains(v.CashMovementId)), ct))
            .ToDictionary(v => v.CashMovementId);

        VoidSummaryDto? SummaryOf(string reason, Guid voidedBy, string voidedByName, DateTime utc)
        {
            return new VoidSummaryDto(reason, voidedBy, voidedByName, utc);
        }

        return movements.Select(m =>
        {
            CashMovementVoid? void_;
            voids.TryGetValue(m.Id, out void_);
            VoidSummaryDto? vd = null;

            if (void_ is not null)
            {
                vd = SummaryOf(void_.Reason, void_.VoidedByUserId, void_.VoidedByUserName, void_.VoidedAtUtc);
            }

            return new CashMovementDto(m.Id, m.CashSessionId, m.UserId, m.UserName, m.Type, m.Reason,
                m.Amount, m.PerformedAtUtc, m.ConceptId, m.ConceptName, m.AuthorizedByUserId,
                m.Terminal, m.PayMethod, m.Flow, m.Automatic, Void: vd);
        }).ToList();
    }

    public async Task<CashReportDto> ReportAsync(Actor actor, Guid sessionId, CancellationToken ct = default)
    {
        var session = await data.FirstOrDefaultAsync(
            data.Query<CashSession>().Where(s => s.Id == sessionId), ct)
            ?? throw AppException.NotFound("cash.session_not_found", "Turno no encontrado.");

        // An open session needs the X-report right, and a closed one needs the expected-amounts
        // right. reports.view overrides both.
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

        var breakdown = DescribeDenominations(request);

        await tx.RunAsync(async () =>
        {
            // The lock is taken before the session is read and authorized. Two closes of the same
            // session therefore run one after the other, and the second meets a closed session.
            await data.LockIdAsync<CashSession>(sessionId, ct, false);

            var session = await RequireOpenAsync(sessionId, ct);
            var authorizedBy = await guard.RequireAsync(actor, "cash.close", request.AuthorizationId,
                "cash.closed", ct);

            // An empty ticket is the UI's way of opening the next sale while
            // another is still at the payment prompt. Counting it as unsold
            // work would make every busy till refuse to close.
            var pending = await data.ListAsync(data.Query<SaleDraft>()
                .Where(d => d.CashSessionId == session.Id && d.Status == SaleDraftStatus.Open), ct);
            // Only tickets with lines and no dining order block the close. Dining-linked and empty
            // drafts do not block, and the loop below still removes every open draft.
            var unsold = pending.Where(d => d.Lines.Count > 0 && d.DiningOrderId is null).ToList();

            if (unsold.Count > 0)
            {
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

            // The report is built after the drafts are removed but before the session is closed.
            var report = await BuildReportAsync(session, ct);

            // Transfers are settled within the close itself, so the counted
            // amount defaults to what was expected — a place that does not
            // keep the money in the drawer never produces a phantom surplus.
            var transferNet = report.ByMethod
                .Where(m => m.Method == PayMethod.Transfer).Sum(m => (decimal?)m.Net) ?? 0m;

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
                // Net transfers of 50,000 with no counted transfer give expected 50,000 and
                // counted 50,000, so the difference is 0. A counted value with zero net still adds
                // the row, with expected 0.
                expected[PaymentMethod.Transfer] = transferNet;
                counted[PaymentMethod.Transfer] = request.CountedTransfer ?? transferNet;
            }

            // Closing takes its Z number from the same CashSession series that opening uses, so
            // every open and every close advances one shared sequence.
            var zNumber = await numbers.NextAsync(SeriesKind.CashSession, ct);
            var currencies = await ForeignCountsAsync(report, request, ct);

            // Existing fiscal Z values are replaced only when at least one of them is supplied.
            if (request.FiscalZNumber is not null || request.FiscalMachineSerial is not null)
            {
                session.SetFiscalZ(request.FiscalZNumber, request.FiscalMachineSerial);
            }

            session.Close(actor.UserId, actor.DisplayName, clock.UtcNow, expected, counted, zNumber,
                request.Notes, currencies);

            foreach (var denomination in CountedDenominations(request))
            {
                data.Add(new CashSessionDenomination(session.Id, denomination.Value, denomination.Quantity, ""));
            }

            // This is cash only, and a shortage is negative. For example, expected 120,000 and
            // counted 118,500 give -1,500. Foreign currencies follow, each with its own
            // difference.
            var difference = request.CountedCash - report.ExpectedCash;
            var perCurrency = string.Concat(currencies.Select(f =>
                $"; {f.Currency} esperado {f.Expected:N2}, contado {f.Counted:N2}, diferencia {f.Counted - f.Expected:N2}"));

            audit.Add(new AuditEntry(clock.UtcNow, "cash.closed", actor.UserId, authorizedBy, actor.Terminal,
                $"{zNumber}: efectivo esperado {report.ExpectedCash:N0}, contado {request.CountedCash:N0}, " +
                $"diferencia {difference:N0}{perCurrency}{breakdown}"));
            await uow.SaveChangesAsync(ct);
            // RunAsync needs a result, and the value is ignored.
            return 0;
        }, ct);

        // The session is re-read after the transaction so the returned report reflects the closed
        // state.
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

        return await ConceptsAsync(c => c.IsActive, ct);
    }

    public async Task<IReadOnlyList<CashConceptDto>> GetConceptsAsync(
        Actor actor, CancellationToken ct = default)
    {
        actor.Require("settings.manage");

        return await ConceptsAsync(_ => true, ct);
    }

    private async Task<IReadOnlyList<CashConceptDto>> ConceptsAsync(
        System.Linq.Expressions.Expression<Func<CashConcept, bool>> filter, CancellationToken ct)
    {
        // Higher priority comes first, and ties are ordered by name.
        var concepts = (await data.ListAsync(data.Query<CashConcept>().Where(filter), ct))
            .OrderByDescending(c => c.Priority).ThenBy(c => c.Name)
            .Select(c => c.ToDto()).ToList();

        // All country links are loaded, not only those of the filtered concepts. Concepts without
        // links get an empty list.
        var valueById = (await data.ListAsync(data.Query<CashConceptCountry>(), ct))
            .GroupBy(v => v.ConceptId)
            .ToDictionary(g => g.Key, g => g.Select(v => v.CountryCode).ToList());

        return concepts.Select(c => c with
        {
            Countries = valueById.TryGetValue(c.Id, out var value) ? value.ToList() : []
        }).ToList();
    }

    public async Task<CashConceptDto> SaveConceptAsync(
        Actor actor, Guid? id, SaveCashConceptRequest request, CancellationToken ct = default)
    {
        actor.Require("settings.manage");

        var name = request.Name?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            throw new AppException(AppErrorKind.Validation, "cash.concept_name_required", "El concepto necesita un nombre.");
        }
        if (request.Output is not (CashConceptOutput.Outcome or CashConceptOutput.Income))
        {
            throw new AppException(AppErrorKind.Validation, "cash.concept_output_required",
                "Indique si el concepto es un ingreso o un egreso.");
        }
        if (HasInvalidMoment(request.Moment))
        {
            throw new AppException(AppErrorKind.Validation, "receipt.resolution_required",
                "La fecha y la hora de establecimiento son las dos o ninguna.");
        }

        // Duplicates are dropped and the list is sorted. Every unsupported code is listed in the
        // error at once.
        var countries = request.Countries.Distinct().Order().ToArray();
        var unknown = countries.Where(c => !Countries.Catalog.IsSupported(c)).ToArray();
        if (unknown.Length > 0)
        {
            throw new AppException(AppErrorKind.Validation, "cash.concept_country_unsupported",
                $"Concepto sin soporte: {string.Join(", ", unknown)}.");
        }

        var concept = id is null
            ? new CashConcept(name.ToUpperInvariant())
            : await data.FirstOrDefaultAsync(
                data.Query<CashConcept>().Where(c => c.Id == id.Value), ct)
              ?? throw AppException.NotFound(null, "Concepto no encontrado.");

        var existing = await data.ListAsync(
            data.Query<CashConceptCountry>().Where(v => v.ConceptId == concept.Id), ct);

        concept.Update(name, request.Description, request.IsActive,
            request.Output, request.Priority,
            request.EstablishedFrom?.MakeUtc(), request.EstablishedTo?.MakeUtc());

        // This syncs the links. Codes no longer listed are removed, new ones are added, and
        // unchanged ones are kept. An empty Countries list removes them all.
        foreach (var value in existing.Where(v => !countries.Contains(v.CountryCode)))
        {
            data.Remove(value);
        }
        foreach (var country in countries.Where(c => existing.All(v => v.CountryCode != c)))
        {
            data.Add(new CashConceptCountry(concept.Id, country));
        }

        audit.Add(new AuditEntry(clock.UtcNow, ConceptSaved, actor.UserId, null, actor.Terminal,
            $"{CharSeparatedJoin(concept.Info().Output)} \"{concept.Name}\""));
        await uow.SaveChangesAsync(ct);

        // The returned countries are the deduplicated, sorted list, not a reload.
        return concept.ToDto(countries);
    }
}
