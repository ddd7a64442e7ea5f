/*
 * Records money advanced to suppliers and employees, accepts customer and supplier advances as
 * offsets against what those parties owe, and reports how much of each advance is still unapplied.
 * GiveAsync checks permissions and input, then writes an Advance, plus a cash-out movement when
 * paid in cash, inside one transaction. ApplyAsync locks the party, checks its debt, lets
 * TakeAsync split the amount oldest-advance-first, and writes one application and one payment
 * entry per slice. For customers and suppliers, the amount used comes from application rows. For
 * employees, it comes from "Advance" concept lines on approved payroll runs. The static members
 * take the IDataStore as a parameter so other services can call them with their own store.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Modules;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Anticipos de clientes y empleados, y el cruce contra lo que deben — igual que los de
/// proveedores: una sola caja, tres contrapartes.
/// </summary>
public sealed class AdvanceService
{
    /// <summary>
    /// _data is used both to query and to stage new rows. Nothing staged here is written until
    /// _uow.SaveChangesAsync runs inside a _tx.RunAsync block.
    /// </summary>
    private readonly IDataStore _data;
    private readonly IUnitOfWork _uow;
    private readonly ITransactionRunner _tx;
    private readonly INumberAllocator _numbers;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    private readonly IModuleGate _modules;
    private readonly CashService _cash;
    private readonly AuthorizationGuard _guard;

    public AdvanceService(IDataStore data, IUnitOfWork uow, ITransactionRunner tx, INumberAllocator numbers,
        IAuditLog audit, IClock clock, IModuleGate modules, CashService cash, AuthorizationGuard guard)
    {
        this._data = data;
        this._uow = uow;
        this._tx = tx;
        this._numbers = numbers;
        this._audit = audit;
        this._clock = clock;
        this._modules = modules;
        this._cash = cash;
        this._guard = guard;
    }

    /// <summary>
    /// Lo que se le adelantó a cada uno y lo que todavía está por aplicar, resumido a una
    /// fila por persona.
    /// </summary>
    public async Task<IReadOnlyList<AdvanceBalanceDto>> GetBalancesAsync(Actor actor, AdvancePartyKind party, bool pendingOnly, CancellationToken ct = default)
    {
        // Viewing employees also throws when the payroll module is off, before anything is read.
        RequireView(actor, party);
        // The contract enum is turned into the domain enum by numeric value, and the query
        // compares both sides as int.
        AdvanceParty kind = (AdvanceParty)party;

        // Loads every advance of this party kind for all persons. The grouping below turns them
        // into one row per person.
        List<Advance> advances = await _data.ListAsync(_data.Query<Advance>().Where(a => (int)a.Party == (int)kind), ct);
        if (advances.Count == 0)
        {
            return [];
        }

        // Applied amounts are keyed by party id. A person with no applications or deductions
        // simply has no key, and GetValueOrDefault reads that as zero.
        Dictionary<Guid, decimal> applied = await AppliedAsync(_data, kind, advances, ct);

        return advances
            .GroupBy(a => a.PartyId)
            .Select(g =>
            {
                // The newest advance supplies the name, document and LastUtc, so a row shows the
                // most recently recorded name of the person.
                Advance newest = g.MaxBy(a => a.OccurredUtc)!;
                decimal given = g.Sum(a => a.Amount);
                // Clamped so the balance never goes negative. For example, given 500 and applied
                // 700 (payroll deductions can exceed the advances) gives used 500 and balance 0.
                decimal used = Math.Min(given, applied.GetValueOrDefault(g.Key));
                return new AdvanceBalanceDto(party, g.Key, newest.PartyName, newest.PartyDocument,
                    given, used, given - used, newest.OccurredUtc);
            })
            .Where(b => !pendingOnly || b.Balance > 0)
            .OrderByDescending(b => b.Balance)
            .ThenByDescending(b => b.LastUtc)
            .ToList();
    }

    /// <summary>
    /// Las entregas de anticipo de <paramref name="partyId"/>: lo entregado, lo cruzado y
    /// cuánto queda por cruzar.
    /// </summary>
    public async Task<IReadOnlyList<AdvanceDto>> GetAdvancesAsync(Actor actor, AdvancePartyKind party, Guid partyId, CancellationToken ct = default)
    {
        RequireView(actor, party);
        return await ToDtosAsync((AdvanceParty)party, partyId, ct);
    }

    public async Task<AdvanceDto> GetAsync(Guid id, CancellationToken ct = default)
    {
        // This overload checks no permission; GetForAsync adds the check once the party kind is
        // known.
        Advance advance = await _data.FirstOrDefaultAsync(_data.Query<Advance>().Where(a => a.Id == id), ct)
            ?? throw AppException.NotFound("advance.not_found", "Anticipo no encontrado.");

        // Builds every DTO for the owner and picks this one, because an advance's share of each
        // use depends on the older advances that consumed uses before it.
        return (await ToDtosAsync(advance.Party, advance.PartyId, ct)).First(a => a.Id == id);
    }

    /// <summary>El anticipo, con el permiso de ver al titular.</summary>
    public async Task<AdvanceDto> GetForAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        // The party kind comes from the record itself, so the lookup runs before the permission
        // check. A missing id therefore reports "not found" even to an actor without view rights.
        AdvanceDto advance = await GetAsync(id, ct);
        RequireView(actor, advance.Party);
        return advance;
    }

    /// <summary>
    /// Lo que todavía no se ha cruzado con nada a favor de la persona — el anticipo entregado
    /// menos los cruces y, si es un empleado, lo descontado en sus nóminas aprobadas.
    /// </summary>
    public static async Task<decimal> BalanceAsync(IDataStore data, AdvanceParty party, Guid partyId, CancellationToken ct)
    {
        // Unlike GetBalancesAsync, this reads a single person and returns just the unapplied
        // amount.
        List<Advance> advances = await data.ListAsync(data.Query<Advance>()
            .Where(a => (int)a.Party == (int)party && a.PartyId == partyId), ct);
        if (advances.Count == 0)
        {
            return 0;
        }

        decimal given = advances.Sum(a => a.Amount);
        Dictionary<Guid, decimal> applied = await AppliedAsync(data, party, advances, ct);

        // Example: advances of 300 and 200 with 120 applied give 380. With 600 applied, the result
        // is 0 rather than -100.
        decimal balance = given - Math.Min(given, applied.GetValueOrDefault(partyId));
        return balance;
    }

    /// <summary>
    /// Lo aplicado a los anticipos de cada persona: para un cliente o un proveedor se lee
    /// de «advance_applications»; para un empleado, de lo que descontó cada nómina aprobada.
    /// </summary>
    private static async Task<Dictionary<Guid, decimal>> AppliedAsync(IDataStore data, AdvanceParty party,
        IReadOnlyList<Advance> advances, CancellationToken ct)
    {
        List<Guid> ids = advances.Select(a => a.PartyId).Distinct().ToList();

        // Customers and suppliers are read from application rows. ApplyAsync rejects employees, so
        // their usage comes only from payroll.
        if (party != AdvanceParty.Employee)
        {
            return (await data.ListAsync(data.Query<AdvanceApplication>()
                    .Where(x => (int)x.Party == (int)party && ids.Contains(x.PartyId)), ct))
                .GroupBy(x => x.PartyId)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        }

        return (await PayrollDeductionsAsync(data, advances, ct))
            .GroupBy(d => d.EmployeeId)
            .ToDictionary(g => g.Key, g => g.Sum(d => d.Amount));
    }

    /// <summary>
    /// Lo descontado por anticipo en cada nómina aprobada que salió después del primer
    /// anticipo del empleado. Cada deducción conserva la nómina y su fecha, para que la ficha
    /// pueda contar el mismo pago que el balance.
    /// </summary>
    private static async Task<List<PayrollDeduction>> PayrollDeductionsAsync(IDataStore data,
        IReadOnlyList<Advance> advances, CancellationToken ct)
    {
        // since is the earliest advance across all listed persons. It only narrows the run query,
        // and each employee's own start date is applied further down.
        List<Guid> ids = advances.Select(a => a.PartyId).Distinct().ToList();
        DateTime since = advances.Min(a => a.OccurredUtc);
        List<PayrollRun> runs = await data.ListAsync(data.Query<PayrollRun>()
            .Where(r => r.Status == PayrollRunStatus.Approved && r.CreatedUtc >= since), ct);
        Dictionary<Guid, PayrollRun> byRun = runs.ToDictionary(r => r.Id);
        // With no approved runs in range there is nothing to look up, so the line and concept
        // queries are skipped.
        if (byRun.Count == 0)
        {
            return [];
        }

        List<Guid> runIds = byRun.Keys.ToList();
        // Only lines that belong to the selected runs and to employees who have advances are
        // loaded.
        List<PayrollRunLine> lines = await data.ListAsync(data.Query<PayrollRunLine>()
            .Where(l => runIds.Contains(l.RunId) && ids.Contains(l.EmployeeId)), ct);
        Dictionary<Guid, PayrollRunLine> byLine = lines.ToDictionary(l => l.Id);

        List<Guid> lineIds = byLine.Keys.ToList();
        // Only concept lines of kind Advance count as repayment; other deductions on the same line
        // are ignored.
        List<PayrollConceptLine> concepts = await data.ListAsync(data.Query<PayrollConceptLine>()
            .Where(c => c.Concept == PayrollConcept.Advance && lineIds.Contains(c.LineId)), ct);

        Dictionary<Guid, DateTime> first = advances.GroupBy(a => a.PartyId)
            .ToDictionary(g => g.Key, g => g.Min(a => a.OccurredUtc));

        return concepts
            .Select(c => { PayrollRunLine line = byLine[c.LineId]; PayrollRun run = byRun[line.RunId]; return (Concept: c, Line: line, Run: run); })
            .Where(x => x.Run.CreatedUtc >= first[x.Line.EmployeeId])
            .Select(x => new PayrollDeduction(x.Line.EmployeeId, x.Run.CreatedUtc, x.Run.Number, x.Concept.Amount))
            .ToList();
    }

    /// <summary>Una deducción de nómina contra un anticipo: la nómina y la fecha en que se aprobó.</summary>
    private sealed record PayrollDeduction(Guid EmployeeId, DateTime CreatedUtc, string RunNumber, decimal Amount);

    /// <summary>
    /// Los anticipos de una persona, cada uno con la parte de cada cruce que le tocó, del
    /// más reciente al más viejo.
    /// </summary>
    private async Task<List<AdvanceDto>> ToDtosAsync(AdvanceParty party, Guid partyId, CancellationToken ct)
    {
        // Oldest first, the same order in which uses are handed out below.
        List<Advance> advances = await _data.ListAsync(_data.Query<Advance>()
            .Where(a => (int)a.Party == (int)party && a.PartyId == partyId)
            .OrderBy(a => a.OccurredUtc), ct);
        if (advances.Count == 0)
        {
            return [];
        }

        // Lo aplicado a cada anticipo, en orden: se reparte con el mismo criterio con el que se
        // cruza (el más viejo primero), de modo que la fila queda con la parte de cada cruce.
        Queue<(DateTime OccurredUtc, string Kind, string Destination, decimal Amount)> uses = new();

        // Deductions are queued by run date so the oldest repayment is matched first.
        if (party == AdvanceParty.Employee)
        {
            foreach (PayrollDeduction deduction in (await PayrollDeductionsAsync(_data, advances, ct))
                .OrderBy(d => d.CreatedUtc))
            {
                uses.Enqueue((deduction.CreatedUtc, "Descontado en nómina", deduction.RunNumber, deduction.Amount));
            }
        }
        else
        {
            foreach (AdvanceApplication application in await _data.ListAsync(_data.Query<AdvanceApplication>()
                .Where(x => (int)x.Party == (int)party && x.PartyId == partyId).OrderBy(x => x.OccurredUtc), ct))
            {
                // The target number is shown as the destination, so each row can point to the
                // document the advance was crossed against.
                uses.Enqueue((application.OccurredUtc, UseLabel(application.Use), application.TargetNumber, application.Amount));
            }
        }

        List<AdvanceDto> result = [];
        (DateTime OccurredUtc, string Kind, string Destination, decimal Amount)? pending = null;

        // Del más viejo al más reciente: la fila sigue al cruce más antiguo en el que cayó.
        foreach (Advance advance in advances)
        {
            decimal remaining = advance.Amount;
            List<AdvanceUseDto> used = [];

            // Stops when this advance is covered or no uses remain. Uses larger than all advances
            // together are left unassigned.
            while (remaining > 0 && (pending is not null || uses.Count > 0))
            {
                (DateTime occurredUtc, string kind, string destination, decimal amountLeft) =
                    pending ?? uses.Dequeue();

                // Example: advances of 100 then 50, uses of 70 then 60. The first advance takes 70
                // and then 30 of the 60, leaving 30 pending. The second takes that 30 and keeps 20
                // unapplied.
                decimal take = Math.Min(remaining, amountLeft);
                used.Add(new AdvanceUseDto(occurredUtc, kind, destination, take));
                remaining -= take;

                pending = amountLeft > take
                    ? (occurredUtc, kind, destination, amountLeft - take)
                    : null;
            }

            // Applied is the advance amount minus what was left uncovered, so applied plus pending
            // always equals the amount.
            result.Add(new AdvanceDto(advance.Id, advance.Number, (AdvancePartyKind)advance.Party, advance.PartyId,
                advance.PartyName, advance.PartyDocument, advance.OccurredUtc,
                advance.Amount, advance.Amount - remaining, remaining, (PayMethod)advance.Method, advance.MethodName,
                advance.Reference, advance.Note, advance.UserName, used));
        }

        // Reversed only after allocation, so the oldest-first matching is kept while the list
        // shows newest first.
        result.Reverse();
        return result;
    }

    /// <summary>
    /// Anything that is neither CustomerAccount nor Sale is labelled as a payable offset.
    /// </summary>
    private static string UseLabel(AdvanceUse use) => use switch
    {
        AdvanceUse.CustomerAccount => "Cruzado con la cartera",
        AdvanceUse.Sale => "Pago de la venta",
        _ => "Cruzado con la cuenta por pagar",
    };

    /// <summary>
    /// Entrega dinero a un proveedor o a un empleado (o deja anotado lo dado por
    /// transferencia/nómina) a cuenta de lo que viene. El efectivo sale de la caja como un
    /// retiro.
    /// </summary>
    public async Task<Guid> GiveAsync(Actor actor, AdvancePartyKind party, GiveAdvanceRequest r, CancellationToken ct = default)
    {
        // Customer advances are refused here; this method only serves suppliers and employees.
        if (party == AdvancePartyKind.Customer)
        {
            throw new AppException(AppErrorKind.Validation, "advance.party", "El anticipo de un cliente se recibe con su recibo de caja.");
        }

        Guid? authorizedBy = null;

        // Suppliers need purchases.manage and employees need payroll.pay, each through _guard. The
        // id it returns is recorded as the authorizer in the audit entry.
        if (party == AdvancePartyKind.Supplier)
        {
            authorizedBy = await _guard.RequireAsync(actor, "purchases.manage", r.AuthorizationId, "Pago o anticipo a proveedor", ct);
        }
        else
        {
            RequirePayroll();
            authorizedBy = await _guard.RequireAsync(actor, "payroll.pay", r.AuthorizationId, "Anticipo a empleado", ct);
        }

        // Input checks run before the transaction starts, so invalid requests open nothing.
        if (r.Amount <= 0)
        {
            throw new AppException(AppErrorKind.Validation, "advance.amount", "Digite el valor del anticipo.");
        }

        // Only cash, transfer and payroll are accepted as the way an advance is given.
        if (r.Method is not (PayMethod.Cash or PayMethod.Transfer or PayMethod.Payroll))
        {
            throw new AppException(AppErrorKind.Validation, "advance.method", "Entregue el anticipo en efectivo o por transferencia.");
        }

        // Transfer and payroll both need a reference; cash does not.
        if (r.Method is PayMethod.Transfer or PayMethod.Payroll && string.IsNullOrWhiteSpace(r.Reference))
        {
            throw new AppException(AppErrorKind.Validation, "advance.reference", "Digite la referencia de la transferencia.");
        }

        // The party lookup, the cash check, the number allocation and all writes run inside
        // _tx.RunAsync, and are saved by the single SaveChangesAsync call at the end.
        return await _tx.RunAsync(async () =>
        {
            (string name, string document) = party == AdvancePartyKind.Employee
                ? await _data.FirstOrDefaultAsync(_data.Query<Employee>().Where(e => e.Id == r.PartyId), ct)
                    is Employee employee
                  ? (employee.FullName, employee.DocumentNumber)
                  : throw AppException.NotFound("employee.not_found", "Empleado no encontrado.")
                : await _data.FirstOrDefaultAsync(_data.Query<Supplier>().Where(s => s.Id == r.PartyId), ct)
                    is Supplier supplier
                  ? (supplier.Name, supplier.TaxId)
                  : throw AppException.NotFound("supplier.not_found", "Proveedor no encontrado.");

            Guid? cashMovementOn = null;

            // El efectivo sale de una caja abierta; por transferencia o por nómina solo se anota.
            if (r.Method == PayMethod.Cash)
            {
                // Cash requires a register; transfer and payroll skip this whole block and leave
                // cashMovementOn null.
                if (r.RegisterId is not { } registerId)
                {
                    throw new AppException(AppErrorKind.Validation, "advance.register", "Indique de qué caja sale el efectivo.");
                }

                // Only a session of that register whose status is Open is accepted.
                CashSession session = await _data.FirstOrDefaultAsync(
                    _data.Query<CashSession>().Where(x => x.RegisterId == registerId && x.Status == CashSessionStatus.Open), ct)
                    ?? throw AppException.Conflict("cash.no_session", "Esa caja no tiene un turno abierto. Entréguelo por transferencia o abra el turno.");

                // Called before anything is added, so a failure here leaves no advance or movement
                // staged.
                await _cash.EnsureCashAvailableAsync(actor, session, r.Amount, ct);
                cashMovementOn = session.Id;
            }

            Guid? mid = r.MethodId;
            PaymentMethodConfig? def = mid is { } mm
                ? await _data.FirstOrDefaultAsync(_data.Query<PaymentMethodConfig>().Where(m => m.Id == mm), ct)
                : null;
            // Uses the configured method's name when a MethodId is given and found. Otherwise it
            // falls back to a fixed label, for example "Otro" for payroll with no MethodId.
            string dest = def?.Name ?? (r.Method == PayMethod.Cash ? "Efectivo" : r.Method == PayMethod.Transfer ? "Transferencia" : "Otro");
            string number = await _numbers.NextAsync(SeriesKind.Advance, ct);

            Advance advance = new(number, (AdvanceParty)party, r.PartyId, name, document, _clock.UtcNow, r.Amount,
                (PaymentMethod)r.Method, dest, r.Reference, r.Note, cashMovementOn, null, actor.UserId, actor.DisplayName);
            _data.Add(advance);

            // The cash-out movement is added only for cash and is marked automatic. Its text
            // includes the advance number so the two records can be matched.
            if (cashMovementOn is { } sessionId)
            {
                _data.Add(new CashMovement(sessionId, CashMovementType.Out, r.Amount,
                    $"Anticipo {number} a {name}", actor.UserId, actor.DisplayName, _clock.UtcNow, automatic: true));
            }

            _audit.Add(new(_clock.UtcNow, "advances.given", actor.UserId, authorizedBy, actor.Terminal, $"{number} a {name}: {r.Amount:N0} {dest}"));

            await _uow.SaveChangesAsync(ct);
            return advance.Id;
        }, ct);
    }

    /// <summary>
    /// Lists active, non-deleted suppliers by name, with the tax id as the third field.
    /// </summary>
    public async Task<IReadOnlyList<NamedOption>> GetCashSuppliersAsync(CancellationToken ct = default) => await
        _data.ListAsync(_data.Query<Supplier>().Where(s => s.IsActive && s.DeletedUtc == null).OrderBy(s => s.Name), ct) is var list
            ? list.Select(s => new NamedOption(s.Id, s.Name, s.TaxId)).ToList()
            : [];

    public async Task<IReadOnlyList<NamedOption>> GetCashEmployeesAsync(CancellationToken ct = default)
    {
        // With payroll off, this returns an empty list instead of throwing as RequirePayroll does.
        if (!_modules.IsEnabled(ModuleKind.Payroll))
        {
            return [];
        }

        return (await _data.ListAsync(_data.Query<Employee>().Where(e => e.IsActive && e.DeletedUtc == null), ct))
            .Select(e => new NamedOption(e.Id, e.FullName, e.DocumentNumber))
            .OrderBy(e => e.Name)
            .ToList();
    }

    /// <summary>
    /// Cruza anticipos contra lo que <paramref name="partyId"/> debe: lo vendido y no pagado
    /// (cartera) para un cliente, lo comprado y no pagado (cuenta por pagar) para un
    /// proveedor. No entra ni sale dinero — es el cobro o el pago, ya hecho antes.
    /// </summary>
    public async Task<AdvanceBalanceDto> ApplyAsync(Actor actor, AdvancePartyKind party, Guid partyId, ApplyAdvanceRequest r, CancellationToken ct = default)
    {
        // Employee advances are only recovered through payroll, never through this method.
        if (party == AdvancePartyKind.Employee)
        {
            throw new AppException(AppErrorKind.Validation, "advance.party", "El anticipo de un empleado se descuenta en la nómina con la novedad «Anticipo».");
        }

        // Uses the giving permissions rather than the view permissions: sales.credit for customers
        // and purchases.manage for suppliers.
        RequireGive(actor, party);

        if (r.Amount <= 0)
        {
            throw new AppException(AppErrorKind.Validation, "advance.amount", "Digite el valor a cruzar.");
        }

        AdvanceParty kind = (AdvanceParty)party;

        await _tx.RunAsync(async () =>
        {
            // The party is locked before its debt and advances are read, so the checks below and
            // the split by TakeAsync rely on figures taken under that lock.
            await LockPartyAsync(_data, kind, partyId, ct);

            // Debt is the sum of the signed account entries: receivables for a customer, payables
            // for a supplier.
            decimal debt = party == AdvancePartyKind.Customer
                ? await _data.ListAsync(_data.Query<AccountEntry>().Where(e => e.CustomerId == partyId), ct)
                    is var entries ? entries.Sum(e => e.Signed) : 0
                : await _data.ListAsync(_data.Query<SupplierAccountEntry>().Where(e => e.SupplierId == partyId), ct)
                    is var supplierEntries ? supplierEntries.Sum(e => e.Signed) : 0;

            // Example: with debt 200, a request of 250 fails as over_debt. With debt 0 or less, it
            // fails as no_debt before the amount is compared.
            if (debt <= 0)
            {
                throw AppException.Conflict("advance.no_debt",
                    party == AdvancePartyKind.Customer
                        ? "El cliente no debe nada para cruzar."
                        : "No se le debe nada a este proveedor para cruzar.");
            }
            if (r.Amount > debt)
            {
                throw new AppException(AppErrorKind.Validation, "advance.over_debt", $"El cruce supera lo que se debe ({debt:N0}).");
            }

            AdvanceUse use = party == AdvancePartyKind.Customer ? AdvanceUse.CustomerAccount : AdvanceUse.SupplierAccount;
            // TakeAsync throws when the advances cannot cover the amount, so nothing is staged in
            // that case.
            foreach ((Advance source, decimal take) in await TakeAsync(_data, kind, partyId, r.Amount, ct))
            {
                // Each slice becomes one application and one Payment entry of the same amount,
                // referencing application.Id, so the debt falls by exactly r.Amount.
                AdvanceApplication application = new(source, _clock.UtcNow, take, use, null, source.Number, actor.UserId);
                _data.Add(application);

                if (party == AdvancePartyKind.Customer)
                {
                    _data.Add(new AccountEntry(partyId, _clock.UtcNow, AccountEntryKind.Payment, take, source.Number,
                        application.Id, null, actor.UserId));
                }
                else
                {
                    _data.Add(new SupplierAccountEntry(partyId, _clock.UtcNow, SupplierEntryKind.Payment, take, source.Number,
                        application.Id, null, null, actor.UserId));
                }
            }

            // No authorizer is recorded here, unlike GiveAsync.
            _audit.Add(new(_clock.UtcNow, "advances.applied", actor.UserId, null, actor.Terminal,
                $"{(party == AdvancePartyKind.Customer ? "Cartera" : "Cuenta por pagar")}: {r.Amount:N0}{(string.IsNullOrWhiteSpace(r.Note) ? "" : " (" + r.Note.Trim() + ")")}"));

            await _uow.SaveChangesAsync(ct);
            return true;
        }, ct);

        // The balance is reread after the transaction through GetBalancesAsync, which checks view
        // permission again. A party with no advances gets a zero row.
        return (await GetBalancesAsync(actor, party, false, ct)).FirstOrDefault(b => b.PartyId == partyId)
            ?? new AdvanceBalanceDto(party, partyId, "", null, 0, 0, 0, _clock.UtcNow);
    }


    /// <summary>Bloquea al tercero cuyo saldo se va a mover.</summary>
    public static Task LockPartyAsync(IDataStore data, AdvanceParty party, Guid partyId, CancellationToken ct)
        => party switch
        {
            AdvanceParty.Customer => data.LockIdAsync<Customer>(partyId, ct),
            AdvanceParty.Supplier => data.LockIdAsync<Supplier>(partyId, ct),
            _ => data.LockIdAsync<Employee>(partyId, ct),
        };

    /// <summary>
    /// Toma <paramref name="amount"/> de los anticipos de la persona empezando por el más
    /// viejo, y devuelve, para cada uno, de qué anticipo y cuánto se tomó.
    /// </summary>
    public static async Task<List<(Advance Advance, decimal Amount)>> TakeAsync(IDataStore data, AdvanceParty party, Guid partyId, decimal amount, CancellationToken ct)
    {
        // Oldest first, so the earliest advances are consumed first.
        List<Advance> advances = await data.ListAsync(data.Query<Advance>()
            .Where(a => (int)a.Party == (int)party && a.PartyId == partyId)
            .OrderBy(a => a.OccurredUtc), ct);

        // Counts only application rows. Payroll deductions of employees are not subtracted by this
        // method.
        decimal used = advances.Count == 0
            ? 0
            : (await data.ListAsync(data.Query<AdvanceApplication>()
                .Where(x => (int)x.Party == (int)party && x.PartyId == partyId), ct)).Sum(x => x.Amount);

        decimal remaining = advances.Sum(a => a.Amount) - used;

        // The message shows 0 instead of a negative balance when applications exceed the advances.
        if (amount > remaining)
        {
            throw AppException.Conflict("advance.insufficient",
                $"El saldo de anticipos es {Math.Max(0, remaining):N0}: no alcanza para {amount:N0}.");
        }

        List<(Advance, decimal)> taken = [];

        foreach (Advance advance in advances)
        {
            // used is spent against the advances in order to find what each has left. Example:
            // advances of 100, 80 and 50 with 130 used leave 0, 50 and 50. A request of 70 then
            // takes 50 from the second and 20 from the third.
            decimal left = Math.Min(advance.Amount, Math.Max(0, advance.Amount - used));
            used = Math.Max(0, used - advance.Amount);

            if (left <= 0)
            {
                continue;
            }

            decimal take = Math.Min(left, amount);
            taken.Add((advance, take));
            amount -= take;

            // Stops as soon as the request is covered; later advances are left untouched.
            if (amount <= 0)
            {
                break;
            }
        }

        return taken;
    }

    /// <summary>Quién puede ver a la contraparte de un anticipo (la cartera trae su propio permiso).</summary>
    private void RequireView(Actor actor, AdvancePartyKind party)
    {
        // Customers fall under default and pass with any one of three permissions. Employees also
        // need the payroll module.
        switch (party)
        {
            case AdvancePartyKind.Employee:
                RequirePayroll();
                RequireAny(actor, "payroll.pay", "payroll.run");
                break;
            case AdvancePartyKind.Supplier:
                actor.Require("purchases.manage");
                break;
            default:
                RequireAny(actor, "sales.credit", "customers.manage", "reports.view");
                break;
        }
    }

    /// <summary>
    /// Passes when the actor has any one of the listed permissions. Otherwise it calls
    /// actor.Require with the first one, so the failure is reported against that permission.
    /// </summary>
    private static void RequireAny(Actor actor, params string[] permissions)
    {
        if (!permissions.Any(actor.Has))
        {
            actor.Require(permissions[0]);
        }
    }

    private void RequireGive(Actor actor, AdvancePartyKind party)
    {
        switch (party)
        {
            case AdvancePartyKind.Employee:
                RequirePayroll();
                actor.Require("payroll.pay");
                break;
            case AdvancePartyKind.Supplier:
                actor.Require("purchases.manage");
                break;
            default:
                actor.Require("sales.credit");
                break;
        }
    }

    /// <summary>
    /// Used both for viewing and for giving employee advances, so a license without payroll blocks
    /// every employee path here.
    /// </summary>
    private void RequirePayroll()
    {
        if (!_modules.IsEnabled(ModuleKind.Payroll))
        {
            throw AppException.Forbidden("module.payroll", "La licencia no incluye el módulo de nómina.");
        }
    }
}
