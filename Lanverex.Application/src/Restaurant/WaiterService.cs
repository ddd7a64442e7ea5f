/*
 * Manages the dining-room waiter catalog and decides who owns each restaurant order. Catalog reads
 * and saves first check the restaurant module and a permission. Saves validate the code, branches
 * and linked user against the data store, then add an audit entry and commit through the unit of
 * work. Opening, changing and transferring orders pick an active waiter or fall back to a user,
 * and PIN checks go through a per-waiter throttle. Operations that change the floor save first and
 * then publish a Floor event. Waiter mode and tip settings live on the single BusinessProfile row.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Auth;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Modules;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Restaurant;

/// <summary>
/// Los meseros del comedor. El catálogo (nombre, código, documento,
/// celular, las sedes donde trabaja, el usuario enlazado, los puntos para
/// el pool de propinas y el PIN con el que toma pedidos); la verificación
/// de ese PIN; a quién queda atada cada cuenta; el traspaso de cuentas y
/// de la sección de mesas a otro mesero; y la opción del negocio sobre
/// meseros y propinas.
/// </summary>
public sealed class WaiterService(
    IDataStore data,
    IUnitOfWork uow,
    ITransactionRunner tx,
    IClock clock,
    IAuditLog audit,
    IModuleGate modules,
    IPasswordHasher hasher,
    LoginAttemptThrottle throttle,
    AuthorizationGuard guard,
    IRestaurantEvents events)
{
    /// <summary>
    /// Action names for the audit log; SaveAsync picks Created or Updated depending on whether an
    /// id was given.
    /// </summary>
    public const string Created = "waiters.created";
    public const string Updated = "waiters.updated";

    /// <summary>
    /// WaiterChanged and Transferred are also passed to the authorization guard as the action being
    /// approved; the rest only label audit entries.
    /// </summary>
    public const string WaiterChanged = "restaurant.waiter_changed";
    public const string Transferred = "restaurant.orders_transferred";
    public const string TablesAssigned = "restaurant.tables_assigned";
    public const string SettingsChanged = "restaurant.waiter_settings";

    /// <summary>
    /// Written by CheckPinAsync and saved before it throws, so a failed attempt is recorded even
    /// though the request fails.
    /// </summary>
    public const string PinFailed = "waiters.pin_failed";

    // Cinco intentos por minuto y mesero.
    private const int MaxPinAttemptsPerMinute = 5;

    // ---------------------------------------------------------------------
    // El catálogo
    // ---------------------------------------------------------------------

    public async Task<IReadOnlyList<WaiterDto>> GetAsync(Actor actor, CancellationToken ct = default)
    {
        // The module check runs before the permission check, so an unlicensed install gets
        // Forbidden whatever the actor's rights.
        RequireModule();
        actor.Require("waiters.manage");

        // Soft-deleted waiters are left out; active ones sort first and then by name, so inactive
        // waiters end up at the bottom.
        var waiters = await data.ListAsync(
            data.Query<Waiter>()
                .Where(w => w.DeletedUtc == null)
                .OrderByDescending(w => w.IsActive)
                .ThenBy(w => w.Name),
            ct);
        // ToDtosAsync adds each waiter's open-order count, section size, linked user name and
        // branch names.
        return await ToDtosAsync(waiters, ct);
    }

    public async Task<WaiterDto> SaveAsync(Actor actor, Guid? id, SaveWaiterRequest r, CancellationToken ct = default)
    {
        RequireModule();
        actor.Require("waiters.manage");
        // A null code becomes empty, and the code is trimmed and upper-cased, so " m01 " is stored
        // and compared as "M01". On create, id is null, so every live waiter takes part in the
        // uniqueness check.
        var code = (r.Code ?? "").Trim().ToUpperInvariant();
        if (await data.AnyAsync(data.Query<Waiter>().Where(w =>
            w.Code == code && w.Id != id && w.DeletedUtc == null), ct))
            throw AppException.Conflict("waiter.code_taken", $"El código {code} ya lo tiene otro mesero.");

        // Duplicates are dropped before counting, so [A, A, B] becomes [A, B] and needs two live
        // branches to match. An empty list skips the check.
        var branchIds = (r.BranchIds ?? []).Distinct().ToList();
        if (branchIds.Count > 0)
        {
            var existing = await data.CountAsync(data.Query<Branch>()
                .Where(b => branchIds.Contains(b.Id) && b.DeletedUtc == null), ct);
            if (existing != branchIds.Count)
                throw AppException.NotFound("waiter.branch_not_found", "Una de las sedes elegidas ya no existe.");
        }
        // The linked user must exist and not be deleted, and no other live waiter may hold it; the
        // message names the waiter that already has it.
        if (r.UserId is { } userId)
        {
            if (!await data.AnyAsync(data.Query<User>().Where(u => u.Id == userId && u.DeletedUtc == null), ct))
                throw AppException.NotFound("waiter.user_not_found", "El usuario elegido ya no existe.");
            var used = await data.FirstOrDefaultAsync(data.Query<Waiter>()
                .Where(w => w.UserId == userId && w.Id != id && w.DeletedUtc == null)
                .Select(w => w.Name), ct);
            if (used != null)
                throw AppException.Conflict("waiter.user_taken",
                    $"Ese usuario ya está enlazado al mesero {used}.");
        }
        // The PIN is validated in trimmed form before anything is created or loaded, so a bad PIN
        // fails without side effects. A whitespace-only PIN counts as no PIN.
        if (!string.IsNullOrWhiteSpace(r.Pin)) Waiter.ValidatePin(r.Pin.Trim());

        // On edit, RequireAsync throws NotFound for a missing or soft-deleted waiter. Only a new
        // waiter is added to the store.
        var waiter = id is null
            ? new Waiter(code, r.Name)
            : await RequireAsync(id.Value, ct);
        if (id is null) data.Add(waiter);
        // Runs only when an existing active waiter is being switched off. Open means Open or
        // BillRequested, and the message adjusts the plural: 1 gives "1 cuenta abierta", 3 gives
        // "3 cuentas abiertas".
        if (id is not null && r.IsActive == false && waiter.IsActive)
        {
            // Desactivarlo con cuentas abiertas las dejaría huérfanas: primero se traspasan.
            var open = await OpenOrdersOfAsync(waiter.Id, ct);
            if (open > 0)
                throw AppException.Conflict("waiter.has_open_orders",
                    $"{waiter.Name} tiene {open} cuenta{(open == 1 ? "" : "s")} abierta{(open == 1 ? "" : "s")}. " +
                    "Traspáselas a otro mesero antes de desactivarlo.");
        }

        // Update receives the normalized code and the deduplicated branch list, not the raw
        // request values.
        waiter.Update(code, r.Name, r.DocumentNumber, r.Phone, branchIds,
            r.UserId, r.TipPoints, r.IsActive);
        // ClearPin wins when both ClearPin and a new PIN are sent. A blank PIN leaves the stored
        // hash as it is. The hash is taken of the trimmed PIN, which matches how CheckPinAsync
        // verifies it.
        if (r.ClearPin) waiter.SetPinHash(null);
        else if (!string.IsNullOrWhiteSpace(r.Pin)) waiter.SetPinHash(hasher.Hash(r.Pin.Trim()));

        // The audit entry is added before SaveChangesAsync, so it commits together with the waiter
        // change.
        audit.Add(new AuditEntry(clock.UtcNow, id is null ? Created : Updated,
            actor.UserId, null, actor.Terminal,
            waiter.Code + " " + waiter.Name, null));
        await uow.SaveChangesAsync(ct);
        // A one-item list goes through ToDtosAsync, so the response has the same shape and counts
        // as GetAsync.
        return (await ToDtosAsync([waiter], ct))[0];
    }

    /// <summary>Los meseros para el POS: los de la sede y los que atienden en todas.</summary>
    public async Task<PosWaitersDto> GetForPosAsync(Actor actor, CancellationToken ct = default)
    {
        RequireModule();
        var business = await BusinessAsync(ct);
        // The branch is found by following terminal, then register, then branch. If any link is
        // missing, branchId is null and the POS gets an empty list.
        var branchId = await DeviceBranchAsync(actor, ct);
        var all = await data.ListAsync(
            data.Query<Waiter>()
                .Where(w => w.DeletedUtc == null && w.IsActive)
                .OrderBy(w => w.Name),
            ct);
        var visible = branchId is null
            ? []
            : all.Where(w => w.WorksAt(branchId.Value)).ToList();
        // Preselects the waiter linked to the logged-in user, but only if that waiter is visible
        // at this branch.
        var mine = visible.FirstOrDefault(w => w.UserId == actor.UserId);
        // The domain WaiterMode is cast to the contract WaiterModeKind by numeric value.
        return new PosWaitersDto((WaiterModeKind)business.WaiterMode,
            visible.Select(Option).ToList(), mine?.Id);
    }

    /// <summary>Verifica el PIN que el cajero acaba de pedirle a la mesera.</summary>
    public async Task<WaiterOptionDto> VerifyPinAsync(
        Actor actor, Guid waiterId, VerifyWaiterPinRequest r, CancellationToken ct = default)
    {
        RequireModule();
        actor.Require("tables.operate");
        // An inactive or deleted waiter fails here, before any PIN attempt is counted.
        var waiter = await RequireActiveAsync(waiterId, ct);
        await CheckPinAsync(actor, waiter, r.Pin, ct);
        return Option(waiter);
    }

    /// <summary>
    /// Confronta el PIN de un mesero. Sin PIN no se pide nada; un intento
    /// fallido queda en la auditoría y los intentos se limitan por mesero.
    /// </summary>
    private async Task CheckPinAsync(Actor actor, Waiter waiter, string? pin, CancellationToken ct)
    {
        // A waiter without a PIN passes at once and never touches the throttle or the audit log.
        if (!waiter.HasPin) return;
        var moment = clock.UtcNow;
        // The key comes from PinKey, a Guid built from an MD5 hash of the prefixed waiter id, so
        // each waiter always maps to the same counter. The turn is entered before the comparison,
        // so every attempt, right or wrong, counts toward the per-minute limit. It is released
        // when the method ends.
        using var turn = await throttle.EnterAsync(PinKey(waiter.Id), moment, MaxPinAttemptsPerMinute, ct);
        // The PIN is trimmed before verification, matching the trimmed form that SaveAsync hashes.
        if (string.IsNullOrEmpty(pin) || !hasher.Verify(pin.Trim(), waiter.PinHash!))
        {
            audit.Add(new AuditEntry(moment, PinFailed, actor.UserId, null, actor.Terminal,
                waiter.Code + " " + waiter.Name));
            // The audit entry is committed before the exception so it persists. The message asks
            // for the PIN when none was sent and says it is wrong otherwise.
            await uow.SaveChangesAsync(ct);
            throw AppException.Unauthorized("waiter.pin",
                string.IsNullOrEmpty(pin)
                    ? $"Escriba el PIN de {waiter.Name}."
                    : "PIN del mesero incorrecto.");
        }
    }

    /// <summary>La clave con la que se cuentan los intentos de PIN de cada mesero.</summary>
    private static Guid PinKey(Guid waiterId) =>
        new(System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes("mesero:" + waiterId)));

    /// <summary>
    /// A quién queda atada la venta: lo que elija la interfaz (un mesero o un
    /// usuario), el mesero de la mesa, o yo mismo. Si elige a otro mesero, el
    /// PIN de ese otro es el que confirma.
    /// </summary>
    internal async Task<(Guid Id, string Name)> ResolveForOpenAsync(
        Actor actor, Guid? waiterId, string? pin, DiningTable? table,
        CancellationToken ct, bool counter = false)
    {
        // Loading the business profile first means a missing profile fails before any owner is
        // chosen.
        var business = await BusinessAsync(ct);
        // This is the actor's own active, live waiter, if any; later steps use it to skip PIN
        // prompts and as the fallback owner.
        var mine = await data.FirstOrDefaultAsync(data.Query<Waiter>()
            .Where(w => w.UserId == actor.UserId && w.DeletedUtc == null && w.IsActive), ct);

        // Si se elige a otro, y quien toma el pedido no es ese mesero, su PIN confirma.
        if (waiterId is { } id && id != actor.UserId)
        {
            // The explicit choice is skipped when waiterId equals the actor's user id. The lookup
            // includes inactive waiters, so an inactive choice gets a specific Conflict instead of
            // being treated as a user id.
            var chosen = await data.FirstOrDefaultAsync(data.Query<Waiter>()
                .Where(w => w.Id == id && w.DeletedUtc == null), ct);
            // When no waiter has this id, the id is taken as an active user's, who becomes the
            // owner without any PIN.
            if (chosen is null)
            {
                var user = await data.FirstOrDefaultAsync(data.Query<User>()
                    .Where(u => u.Id == id && u.IsActive), ct)
                    ?? throw AppException.NotFound("waiter.not_found", "El mesero no existe o está inactivo.");
                return (user.Id, user.DisplayName);
            }
            if (!chosen.IsActive) throw AppException.Conflict("waiter.inactive", $"{chosen.Name} está inactivo.");
            // A PIN is asked only when the actor is an order taker choosing a waiter other than
            // their own; CheckPinAsync returns at once if that waiter has no PIN.
            if (actor.OrderTaker && chosen.Id != mine?.Id) await CheckPinAsync(actor, chosen, pin, ct);
            return (chosen.Id, chosen.Name);
        }

        // El mesero de la sección de la mesa, salvo que tenga PIN y quien
        // toma el pedido sea otro mesero.
        if (business.WaiterMode != WaiterMode.Off && table?.WaiterId is { } tableWaiter)
        {
            // The table's section waiter is used only when waiter mode is not Off and that waiter
            // is active and live.
            var section = await data.FirstOrDefaultAsync(data.Query<Waiter>()
                .Where(w => w.Id == tableWaiter && w.IsActive && w.DeletedUtc == null), ct);
            // The section waiter is skipped only when all three hold: the actor takes orders, the
            // section waiter has a PIN, and it is not the actor's own. Example: an order taker
            // linked to waiter A opens a table in PIN-protected section B, and the owner becomes
            // A.
            if (section != null && (!actor.OrderTaker || !section.HasPin || section.Id == mine?.Id))
                return (section.Id, section.Name);
        }

        if (mine != null) return (mine.Id, mine.Name);
        // Counter sales are exempt from Required mode. In Optional or Off mode, the actor becomes
        // the owner.
        if (business.WaiterMode == WaiterMode.Required && !counter)
            throw new AppException(AppErrorKind.Validation, "waiter.required",
                "Elija el mesero que atiende la mesa.");
        return (actor.UserId, actor.DisplayName);
    }

    /// <summary>
    /// A quién se le cambia una cuenta: un mesero activo o, si no lo es, un
    /// usuario activo. El cambio lo autoriza quien pueda traspasar mesas.
    /// </summary>
    internal async Task<(Guid Id, string Name, Guid? AuthorizedBy)> ResolveForChangeAsync(
        Actor actor, Guid waiterId, Guid? authorizationId, CancellationToken ct)
    {
        // Authorization is checked before any lookup. The guard's result is returned with the
        // owner so the caller can record who approved the change.
        var authorizedBy = await guard.RequireAsync(actor, "tables.transfer", authorizationId, WaiterChanged, ct);
        // An active waiter is tried first, then an active user with the same id. No PIN is asked
        // for this change.
        var waiter = await data.FirstOrDefaultAsync(data.Query<Waiter>()
            .Where(w => w.Id == waiterId && w.DeletedUtc == null && w.IsActive), ct);
        if (waiter != null) return (waiter.Id, waiter.Name, authorizedBy);

        var user = await data.FirstOrDefaultAsync(data.Query<User>()
            .Where(u => u.Id == waiterId && u.IsActive), ct)
            ?? throw AppException.NotFound("waiter.not_found", "El mesero no existe o está inactivo.");
        return (user.Id, user.DisplayName, authorizedBy);
    }

    // ---------------------------------------------------------------------
    // El traspaso
    // ---------------------------------------------------------------------

    public async Task<TransferResultDto> TransferAsync(Actor actor, TransferOrdersRequest r, CancellationToken ct = default)
    {
        RequireModule();
        actor.Require("tables.operate");
        // The request needs either a source waiter or an explicit list of orders.
        if (r.FromWaiterId is null && (r.OrderIds is null || r.OrderIds.Count == 0))
            throw new AppException(AppErrorKind.Validation, "transfer.nothing",
                "Elija el mesero que entrega o las cuentas a traspasar.");
        // Only equal ids are rejected, so a null source with explicit order ids passes.
        if (r.FromWaiterId == r.ToWaiterId)
            throw new AppException(AppErrorKind.Validation, "transfer.same", "Elija un mesero distinto del que entrega.");

        // Entregar cuentas a otro mesero lo autoriza quien pueda traspasar
        // mesas, y la auditoría anota quién lo autorizó.
        var authorizedBy = await guard.RequireAsync(actor, "tables.transfer",
            r.AuthorizationId, Transferred, ct);

        // The receiving waiter is resolved before the transaction, and an inactive one stops the
        // transfer before anything changes.
        var to = await RequireActiveAsync(r.ToWaiterId, ct);
        // Order reassignment, table moves, the audit entry and the save run in one transaction, so
        // they commit or fail together.
        var result = await tx.RunAsync(async () =>
        {
            // Solo se mueven las cuentas abiertas.
            var query = data.Query<DiningOrder>()
                .Where(o => o.Status == DiningOrderStatus.Open || o.Status == DiningOrderStatus.BillRequested);
            var ids = r.OrderIds;
            // Explicit order ids take priority. With ids, the orders are not filtered by
            // FromWaiterId, so any open order can move.
            query = ids is null || ids.Count == 0
                ? query.Where(o => o.WaiterId == r.FromWaiterId)
                : query.Where(o => ids.Contains(o.Id));
            var orders = await data.ListAsync(query, ct);
            // The number found is compared with the distinct ids, so any closed or unknown id
            // aborts the whole transfer. Example: [7, 7, 9] needs 2 open orders, and finding only
            // 1 gives a Conflict.
            if (r.OrderIds != null && r.OrderIds.Count > 0 && orders.Count != r.OrderIds.Distinct().Count())
                throw AppException.Conflict("transfer.closed",
                    "Alguna de las cuentas ya se cerró. Actualice el plano y vuelva a intentarlo.");

            var moment = clock.UtcNow;
            // Every moved order gets the same timestamp.
            foreach (var order in orders) order.AssignWaiter(to.Id, to.Name, moment);

            var tablesMoved = 0;
            // Tables move only when MoveTables is set and a source waiter is given; a transfer by
            // order ids alone leaves sections unchanged.
            if (r.MoveTables && r.FromWaiterId is { } from)
            {
                // La sección entera del que entrega pasa al que recibe.
                var tables = await data.ListAsync(data.Query<DiningTable>()
                    .Where(t => t.WaiterId == from && t.DeletedUtc == null), ct);
                foreach (var table in tables) table.AssignWaiter(to.Id);
                tablesMoved = tables.Count;
            }

            // The name is looked up among waiters and then users, since the source may be a user
            // id.
            var fromName = r.FromWaiterId is { } f ? await WaiterNameAsync(f, ct) : null;
            // Example text: "3 cuentas de X a Y: 12, 15, 18; 2 mesas de su sección". Daily order
            // numbers are listed only for 1 to 20 orders.
            audit.Add(new AuditEntry(moment, Transferred, actor.UserId, authorizedBy, actor.Terminal,
                $"{orders.Count} cuenta{(orders.Count == 1 ? "" : "s")}" +
                (fromName is null ? "" : $" de {fromName}") + $" a {to.Name}" +
                // Las mesas son su sección entera; no se enumeran.
                (orders.Count is > 0 and <= 20
                    ? ": " + string.Join(", ", orders.Select(o => o.DailyNumber)) : "") +
                (tablesMoved > 0 ? $"; {tablesMoved} mesa{(tablesMoved == 1 ? "" : "s")} de su sección" : "")));
            await uow.SaveChangesAsync(ct);
            return new TransferResultDto(orders.Count, tablesMoved, to.Name);
        }, ct);
        // The event is published only after the transaction has completed without error.
        await events.PublishAsync(RestaurantChange.Floor, ct);
        return result;
    }

    // ---------------------------------------------------------------------
    // El plano: asignar una sección
    // ---------------------------------------------------------------------

    public async Task AssignTablesAsync(Actor actor, AssignTablesRequest r, CancellationToken ct = default)
    {
        RequireModule();
        // Either waiters.manage or settings.manage is enough; Require throws if the actor has
        // neither.
        if (!actor.Has("waiters.manage")) actor.Require("settings.manage");
        string? name = null;
        // A null WaiterId clears the section; otherwise the target must exist and be active.
        if (r.WaiterId is { } id) name = (await RequireActiveAsync(id, ct)).Name;
        // Ids are deduplicated so that the existence check matches the distinct count; a single
        // missing or deleted table aborts the whole request.
        var ids = r.TableIds.Distinct().ToList();
        var tables = await data.ListAsync(data.Query<DiningTable>()
            .Where(t => ids.Contains(t.Id) && t.DeletedUtc == null), ct);
        if (tables.Count != ids.Count)
            throw AppException.NotFound("table.not_found", "Alguna de las mesas ya no existe.");

        foreach (var t in tables) t.AssignWaiter(r.WaiterId);
        // Table names are sorted and capped at 30 in the audit text, followed by ": sin mesero"
        // when the section is cleared.
        audit.Add(new AuditEntry(clock.UtcNow, TablesAssigned, actor.UserId, null, actor.Terminal,
            string.Join(", ", tables.Select(t => t.Name).Order().Take(30)) + ": " + (name ?? "sin mesero")));
        await uow.SaveChangesAsync(ct);
        await events.PublishAsync(RestaurantChange.Floor, ct);
    }

    // ---------------------------------------------------------------------
    // La opción del negocio
    // ---------------------------------------------------------------------

    public async Task<WaiterSettingsDto> GetSettingsAsync(Actor actor, CancellationToken ct = default)
    {
        // This method makes no module check. It is also what SaveSettingsAsync calls to return the
        // stored values.
        if (!actor.Has("waiters.manage")) actor.Require("settings.manage");
        var business = await BusinessAsync(ct);
        return new WaiterSettingsDto((WaiterModeKind)business.WaiterMode, (TipSplitKind)business.TipSplit, business.KitchenTipPercent);
    }

    public async Task<WaiterSettingsDto> SaveSettingsAsync(Actor actor, WaiterSettingsDto r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var business = await data.FirstOrDefaultAsync(data.Query<BusinessProfile>(), ct)
            ?? throw AppException.NotFound("business.not_found", "El negocio no está configurado.");
        // The contract enums are cast to the domain enums by numeric value.
        business.SetWaiters((WaiterMode)r.Mode, (TipSplitMode)r.TipSplit, r.KitchenTipPercent);
        // Any mode other than Optional or Required is logged as "no se pide". The percent uses up
        // to two decimals in the current culture, so 2.50 prints as 2.5 or 2,5.
        audit.Add(new AuditEntry(clock.UtcNow, SettingsChanged,
            actor.UserId, null, actor.Terminal,
            "mesero: " + (r.Mode switch
            {
                WaiterModeKind.Optional => "opcional",
                WaiterModeKind.Required => "obligatorio",
                _ => "no se pide"
            }) + "; " + "propinas: " + (r.TipSplit == TipSplitKind.Pool ? "pool por puntos" : "cada mesero lo suyo")
              + "; cocina " + r.KitchenTipPercent.ToString("0.##") + " %"));
        await uow.SaveChangesAsync(ct);
        // The settings are read back from the stored profile, and the permission check runs again.
        return await GetSettingsAsync(actor, ct);
    }
    private void RequireModule()
    {
        // Every public restaurant operation except the two settings methods calls this first.
        if (!modules.IsEnabled(ModuleKind.Restaurant))
            throw AppException.Forbidden("module.restaurant", "La licencia no incluye el módulo de restaurante y bar.");
    }

    /// <summary>
    /// Only the first BusinessProfile row is used.
    /// </summary>
    private async Task<BusinessProfile> BusinessAsync(CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<BusinessProfile>(), ct)
        ?? throw AppException.NotFound("business.not_found", "El negocio no está configurado.");

    private async Task<Guid?> DeviceBranchAsync(Actor actor, CancellationToken ct)
    {
        // An actor with no terminal has no branch.
        if (actor.TerminalId is not { } terminalId) return null;
        var registerId = await data.FirstOrDefaultAsync(data.Query<RegisteredTerminal>()
            .Where(t => t.Id == terminalId).Select(t => t.RegisterId), ct);
        return registerId is null ? null : await data.FirstOrDefaultAsync(data.Query<CashRegister>()
            .Where(c => c.Id == registerId).Select(c => c.BranchId), ct);
    }

    /// <summary>
    /// Soft-deleted waiters count as missing; active state is not checked here.
    /// </summary>
    private async Task<Waiter> RequireAsync(Guid id, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<Waiter>()
            .Where(w => w.Id == id && w.DeletedUtc == null), ct)
        ?? throw AppException.NotFound("waiter.not_found", "El mesero no existe.");

    /// <summary>
    /// Adds a Conflict for an inactive waiter on top of RequireAsync's NotFound.
    /// </summary>
    private async Task<Waiter> RequireActiveAsync(Guid id, CancellationToken ct)
    {
        var waiter = await RequireAsync(id, ct);
        if (!waiter.IsActive) throw AppException.Conflict("waiter.inactive", $"{waiter.Name} está inactivo.");
        return waiter;
    }

    /// <summary>
    /// Deleted waiters are still found. Returns null when the id matches neither a waiter nor a
    /// user.
    /// </summary>
    private async Task<string?> WaiterNameAsync(Guid id, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<Waiter>().Where(w => w.Id == id).Select(w => w.Name), ct)
        ?? await data.FirstOrDefaultAsync(data.Query<User>().Where(u => u.Id == id).Select(u => u.DisplayName), ct);

    /// <summary>
    /// Open counts the same two statuses that TransferAsync moves, so passing this check means
    /// nothing is left to transfer.
    /// </summary>
    private async Task<int> OpenOrdersOfAsync(Guid waiterId, CancellationToken ct) =>
        await data.CountAsync(data.Query<DiningOrder>()
            .Where(o => o.WaiterId == waiterId &&
                (o.Status == DiningOrderStatus.Open || o.Status == DiningOrderStatus.BillRequested)), ct);

    /// <summary>
    /// HasPin tells the POS whether to ask for a PIN before assigning this waiter.
    /// </summary>
    private static WaiterOptionDto Option(Waiter w) => new(w.Id, w.Code, w.Name, w.HasPin);

    /// <summary>
    /// Open orders, section tables, linked users and branches are each fetched in one query and
    /// grouped in memory, so the query count stays the same however many waiters there are.
    /// </summary>
    private async Task<List<WaiterDto>> ToDtosAsync(IReadOnlyList<Waiter> waiters, CancellationToken ct)
    {
        var ids = waiters.Select(w => w.Id).ToList();
        var open = (await data.ListAsync(data.Query<DiningOrder>()
            .Where(o => ids.Contains(o.WaiterId) &&
                (o.Status == DiningOrderStatus.Open || o.Status == DiningOrderStatus.BillRequested))
            .Select(o => o.WaiterId), ct))
            .GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
        var tables = (await data.ListAsync(data.Query<DiningTable>()
            .Where(t => t.WaiterId != null && t.DeletedUtc == null && ids.Contains(t.WaiterId!.Value))
            .Select(t => t.WaiterId!.Value), ct))
            .GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
        var userIds = waiters.Where(w => w.UserId != null).Select(w => w.UserId!.Value).Distinct().ToList();
        var users = (await data.ListAsync(data.Query<User>()
            .Where(u => userIds.Contains(u.Id))
            .Select(u => new { u.Id, u.DisplayName }), ct))
            .ToDictionary(u => u.Id, u => u.DisplayName);
        // Deleted branches are loaded as well, so a waiter assigned to one still shows its name.
        var branches = (await data.ListAsync(data.Query<Branch>()
            .Select(b => new { b.Id, b.Name }), ct))
            .ToDictionary(b => b.Id, b => b.Name);
        string? BranchLabel(Guid id) => branches.GetValueOrDefault(id);

        return waiters.Select(w =>
        {
            var zones = w.AllowedBranches;
            // An empty branch list gives a null summary, and ids with no branch name are dropped.
            // Waiters with no open orders or tables get 0 from GetValueOrDefault.
            var summary = zones.Count == 0 ? null
                : string.Join(", ", zones.Select(BranchLabel).Where(n => n != null));
            return new WaiterDto(w.Id, w.Code, w.Name, w.DocumentNumber, w.Phone, zones, summary,
                w.UserId, w.UserId is { } u ? users.GetValueOrDefault(u) : null, w.TipPoints,
                w.HasPin, w.IsActive,
                open.GetValueOrDefault(w.Id), tables.GetValueOrDefault(w.Id));
        }).ToList();
    }
}
