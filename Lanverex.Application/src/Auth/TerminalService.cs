using Microsoft.Extensions.DependencyInjection;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Auth;

/// <summary>
/// Terminal registration and approval.
/// </summary>
public sealed class TerminalService : ITerminalGate
{
    private readonly IDataStore data;
    private readonly IUnitOfWork uow;
    private readonly IAuditLog audit;
    private readonly IClock clock;
    private readonly IRequestOrigin origin;
    private readonly IHostPrivacy host;
    /// <summary>Present only with the public-demo gate mounted (production DI has none).</summary>
    private readonly IPublicDemo? demo;

    /// <summary>
    /// These keys are written into audit entries; renaming one splits that action's history across
    /// two keys.
    /// </summary>
    public const string Registered = "terminals.registered";
    public const string Approved = "terminals.approved";
    public const string Revoked = "terminals.revoked";
    public const string ApprovalChanged = "terminals.approval_changed";
    public const string SessionTimeoutChanged = "terminals.session_timeout_changed";
    public const string RegisterAssigned = "terminals.register_assigned";
    public const string FixedRegisterChanged = "terminals.fixed_register_changed";
    public const string OrderTakerChanged = "terminals.order_taker_changed";
    public TerminalService(
        IDataStore data,
        IUnitOfWork uow,
        IAuditLog audit,
        IClock clock,
        IRequestOrigin origin,
        IHostPrivacy host,
        IPublicDemo? demo = null)
    {
        this.data = data;
        this.uow = uow;
        this.audit = audit;
        this.clock = clock;
        this.origin = origin;
        this.host = host;
        this.demo = demo;
    }

    /// <summary>
    /// Records the terminal and applies admission policy; raises when access is not allowed.
    /// Returns the terminal's id when one must gate this login.
    /// </summary>
    public async Task<Guid?> AdmitAsync(User user, Role role, PinLoginRequest request, CancellationToken ct = default)
    {
        // Remote sessions never inherit the local trust. A device that had been
        // approved for working on this premises is asked AGAIN the first time it
        // comes in through the internet: same hardware, different exposure.
        bool remote = origin.IsRemote;
        // Internet logins need approval even when the public demo turns the gate off;
        // ApprovalRequired only relaxes local logins.
        bool required = remote || ApprovalRequired;

        // Trimmed the same way as in IsApprovedDeviceAsync, so both lookups match the stored
        // DeviceId of a local login.
        string? deviceId = request.DeviceId?.Trim();
        if (string.IsNullOrEmpty(deviceId))
        {
            // No identifier and no gate in force (first installation, web client,
            // older app): nothing to gate. With the gate on, a client that
            // cannot send one is asked to update rather than waved through.
            if (required)
                throw AppException.Forbidden("terminal.no_id", "Este equipo no envía su identificación. Actualice la app para ingresar.");

            return null;
        }

        // An internet login is kept as a terminal of its own, so the device's approval on the
        // local network does not carry over to it.
        if (remote)
            deviceId = "internet:" + deviceId;

        // One timestamp is shared by registration, approval and last-seen for this login.
        var now = clock.UtcNow;
        var terminal = await data.FirstOrDefaultAsync(
            data.Query<RegisteredTerminal>().Where(t => t.DeviceId == deviceId), ct);

        if (terminal is null)
        {
            // Remote devices get a generated name instead of the label the client sends, so a
            // client cannot choose what managers see in the list.
            terminal = new RegisteredTerminal(deviceId, remote ? RemoteName(request) : request.Terminal, request.Platform, now);
            data.Add(terminal);
            audit.Add(new Domain.Auditing.AuditEntry(now, Registered, user.Id, null, request.Terminal, terminal.Name));
        }

        // A manager managing terminals from the local network is authorizing this
        // premises. The same login from the web is still the same exposure as the
        // own app from a cafe: it asks like any other device.
        var managesWorkstations = !remote && role.Permissions.Any(p => p.Permission == "users.manage");
        // A revoked device is never approved automatically: with the gate off, only a Pending
        // device is approved, so only a manager on the local network brings a revoked one back.
        if (!terminal.CanWork && (managesWorkstations || (!required && terminal.Status == TerminalStatus.Pending)))
        {
            // "AUTOMÁTICO" is stored as the decider when the gate is off, so automatic approvals
            // can be told apart from a manager's.
            terminal.Approve(managesWorkstations ? user.DisplayName : "AUTOMÁTICO", now);

            audit.Add(new Domain.Auditing.AuditEntry(now, Approved, user.Id, null, request.Terminal, terminal.Name));
        }

        terminal.RequestOrderTaker(request.OrderTaker);
        terminal.Seen(user.DisplayName, request.Platform, now);
        // The save runs before the status check, so an unknown device is still recorded, and its
        // last user and platform kept, when the login is refused. Without that, a pending device
        // would never reach the managers' list to be approved.
        await uow.SaveChangesAsync(ct);

        // Only an Approved terminal lets the login through; every other status throws after the
        // save.
        switch (terminal.Status)
        {
            case TerminalStatus.Approved:
                return terminal.Id;

            case TerminalStatus.Revoked:
                throw AppException.Forbidden("terminal.revoked", "Este equipo fue desautorizado. Pida a un administrador que lo autorice de nuevo en Configuración › Equipos autorizados.");

            default:
                if (remote)
                    throw AppException.Forbidden("terminal.pending", $"Este equipo aún no está autorizado para entrar desde Internet. En el local, un administrador debe autorizar «{terminal.Name}» en Configuración › Equipos autorizados.");

                throw AppException.Forbidden("terminal.pending", "Este equipo aún no está autorizado. Pida a un administrador que lo autorice en Configuración › Equipos autorizados, o que ingrese una vez con su PIN en este equipo.");
        }
    }

    private string RemoteName(PinLoginRequest request)
    {
        // Only the native apps name themselves; anything else is a browser.
        var where = AuthService.IsNativeApp(request.Platform) ? request.Terminal ?? "App" : "Navegador";

        // The client address, when known, is appended so remote entries can be
        // told apart in the list.
        return $"{where} por Internet" + (origin.ClientAddress is { } a ? $" ({a})" : "");
    }

    /// <summary>True when this terminal may actually sell or collect.</summary>
    public async Task<bool> CanWorkAsync(Guid terminalId, CancellationToken ct = default)
    {
        return await data.AnyAsync(
            data.Query<RegisteredTerminal>().Where(t => t.Id == terminalId && t.Status == TerminalStatus.Approved), ct);
    }

    /// <summary>True when this terminal is marked as an order taker.</summary>
    public async Task<bool> IsOrderTakerAsync(Guid terminalId, CancellationToken ct = default)
    {
        return await data.AnyAsync(
           data.Query<RegisteredTerminal>().Where(t => t.Id == terminalId && t.OrderTaker), ct);
    }

    /// <summary>True when this hardware is an approved terminal of this office.</summary>
    public async Task<bool> IsApprovedDeviceAsync(string? deviceId, CancellationToken ct = default)
    {
        // A null or blank id answers false without querying.
        var id = deviceId?.Trim();

        return !string.IsNullOrEmpty(id) && await data.AnyAsync(
                data.Query<RegisteredTerminal>().Where(t => t.DeviceId == id && t.Status == TerminalStatus.Approved), ct);
    }

    /// <summary>
    /// Every terminal, sorted so what needs attention comes first: pending ones,
    /// then approved, then revoked, each group by most recently seen.
    /// </summary>
    public async Task<TerminalsDto> ListAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("users.manage");

        var terminals = await data.ListAsync(data.Query<RegisteredTerminal>()
            .OrderBy(t => t.Status == TerminalStatus.Pending ? 0 : t.Status == TerminalStatus.Approved ? 1 : 2)
            .ThenByDescending(t => t.LastSeenUtc), ct);

        var business = await data.FirstOrDefaultAsync(data.Query<BusinessProfile>(), ct);

        return new TerminalsDto(
            ApprovalRequired,
            await ToDtosAsync(terminals, actor, ct),
            business?.AppInactivityMinutes ?? 0,
            business?.BrowserInactivityMinutes ?? 30,
            business?.FixedRegisterPerDevice ?? true);
    }

    /// <summary>
    /// Edits how long an inactive session survives — one timer per client
    /// kind, which the business profile enforces as a range.
    /// </summary>
    public async Task<TerminalsDto> SetSessionTimeoutAsync(
        Actor actor, SessionTimeoutRequest request, CancellationToken ct = default)
    {
        actor.Require("users.manage");

        var business = await data.FirstOrDefaultAsync(data.Query<BusinessProfile>(), ct)
            ?? throw AppException.NotFound("business.not_found", "El negocio no está configurado.");

        business.SetInactivityLimits(request.AppMinutes, request.BrowserMinutes);

        audit.Add(new Domain.Auditing.AuditEntry(clock.UtcNow, SessionTimeoutChanged, actor.UserId, null, actor.Terminal,
            $"app: {Describe(request.AppMinutes)}; navegador: {Describe(request.BrowserMinutes)}"));

        await uow.SaveChangesAsync(ct);

        // The refreshed list is returned, which checks the permission once more.
        return await ListAsync(actor, ct);
    }

    private static string Describe(int minutes)
    {
        // Whole hours only: 90 gives "1 h" and 45 gives "45 min"; 0 means the session never
        // expires.
        if (minutes >= 60)
            return $"{minutes / 60} h";

        return minutes == 0 ? "nunca" : $"{minutes} min";
    }

    /// <summary>
    /// Switches what opening a shift asks first: the terminal → caja 1:1 when
    /// on (the default), or the cashier's pick in each register's configuration
    /// when off.
    /// </summary>
    public async Task<TerminalsDto> SetFixedRegisterAsync(
        Actor actor, FixedRegisterRequest request, CancellationToken ct = default)
    {
        actor.Require("users.manage");

        var business = await data.FirstOrDefaultAsync(data.Query<BusinessProfile>(), ct)
            ?? throw AppException.NotFound("business.not_found", "El negocio no está configurado.");

        business.SetFixedRegisterPerDevice(request.Enabled);

        audit.Add(new Domain.Auditing.AuditEntry(clock.UtcNow, FixedRegisterChanged,
            actor.UserId, null, actor.Terminal,
            request.Enabled ? "caja fija por equipo" : "la caja se elige al abrir turno"));

        await uow.SaveChangesAsync(ct);

        return await ListAsync(actor, ct);
    }

    /// <summary>Authorizes a pending terminal.</summary>
    public async Task<TerminalDto> ApproveAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        actor.Require("users.manage");

        var terminal = await FindAsync(id, ct);
        terminal.Approve(actor.DisplayName, clock.UtcNow);

        audit.Add(new Domain.Auditing.AuditEntry(clock.UtcNow, Approved, actor.UserId, null, actor.Terminal, terminal.Name));
        await uow.SaveChangesAsync(ct);

        // The single terminal goes through the list mapping so it gets the same register, branch
        // and warehouse names.
        return (await ToDtosAsync([terminal], actor, ct))[0];
    }

    /// <summary>
    /// Revokes a terminal, with audit.
    /// </summary>
    public async Task<TerminalDto> RevokeAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        actor.Require("users.manage");

        // This check runs before the lookup, so revoking one's own terminal is refused even if the
        // id is unknown.
        if (actor.TerminalId == id)
            throw AppException.Conflict("terminal.revoke_self",
                "No puede desautorizar el equipo en el que está trabajando. Hágalo desde otro equipo.");

        var terminal = await FindAsync(id, ct);
        terminal.Revoke(actor.DisplayName, clock.UtcNow);

        audit.Add(new Domain.Auditing.AuditEntry(clock.UtcNow, Revoked, actor.UserId, null, actor.Terminal, terminal.Name));
        await uow.SaveChangesAsync(ct);

        return (await ToDtosAsync([terminal], actor, ct))[0];
    }

    /// <summary>Renames a terminal and/or assigns it a fixed register.</summary>
    public async Task<TerminalDto> SaveAsync(
        Actor actor, Guid id, SaveTerminalRequest request, CancellationToken ct = default)
    {
        actor.Require("users.manage");

        var terminal = await FindAsync(id, ct);

        // Renaming is free text and touches nothing else: it never revokes
        // sessions (the credential made on this equipo is about the device, not the
        // label, and the same PIN keeps welcoming a renamed device).
        terminal.Rename(request.Name);

        // A null RegisterId removes the fixed register, and its audit text reads "sin caja fija".
        // If the value is unchanged, no lookup runs and nothing is audited.
        if (request.RegisterId != terminal.RegisterId)
        {
            // Only a register that EXISTS and works may be pinned down: a stale or
            // foreign id would send sales to an unpickable destination on the next sale.
            string? registerName = null;
            // Inactive and deleted registers are treated as missing, and the whole save fails
            // before anything changes.
            if (request.RegisterId is { } rid)
                registerName = (await data.FirstOrDefaultAsync(data.Query<CashRegister>()
                    .Where(r => r.Id == rid && r.IsActive && r.DeletedUtc == null), ct)
                    ?? throw AppException.NotFound("cash.register_not_found", "Esa caja no existe o está inactiva.")).Name;

            terminal.AssignRegister(request.RegisterId);

            audit.Add(new Domain.Auditing.AuditEntry(clock.UtcNow, RegisterAssigned, actor.UserId, null, actor.Terminal,
                registerName is null ? $"{terminal.Name}: sin caja fija" : $"{terminal.Name}: {registerName}"));
        }

        // A value equal to the current flag is still applied while nobody has decided yet, so the
        // first explicit choice gets recorded with its author. A null OrderTaker leaves the flag
        // untouched.
        if (request.OrderTaker is { } orderTaker && (orderTaker != terminal.OrderTaker || terminal.OrderTakerDecidedBy is null))
        {
            // Turning one's own terminal into an order taker would cut off the
            // manager's own access on save.
            if (orderTaker && actor.TerminalId == id)
                throw AppException.Conflict("terminal.order_taker_self",
                    "No puede volver tomapedidos el equipo en el que está trabajando: perdería el acceso a todo lo demás. Hágalo desde otro equipo.");

            terminal.SetOrderTaker(orderTaker, actor.DisplayName);

            audit.Add(new Domain.Auditing.AuditEntry(clock.UtcNow, OrderTakerChanged, actor.UserId, null, actor.Terminal,
                $"{terminal.Name}: {(orderTaker ? "tomapedidos" : "caja normal")}"));
        }

        await uow.SaveChangesAsync(ct);

        return (await ToDtosAsync([terminal], actor, ct))[0];
    }

    /// <summary>
    /// The register, branch and default-warehouse names are resolved BY ID for
    /// the given terminals only, one query each.
    /// </summary>
    private async Task<List<TerminalDto>> ToDtosAsync(
        IReadOnlyList<RegisteredTerminal> terminals, Actor actor, CancellationToken ct)
    {
        // Register ids are deduplicated, and the query is skipped when no terminal has a register.
        var ids = terminals.Where(t => t.RegisterId is not null)
            .Select(t => t.RegisterId!.Value).Distinct().ToList();

        var registers = ids.Count == 0
            ? []
            : await data.ListAsync(data.Query<CashRegister>().Where(r => ids.Contains(r.Id)), ct);

        var branchIds = registers.Select(r => r.BranchId).Distinct().ToList();

        var branches = branchIds.Count == 0
            ? new Dictionary<Guid, string>()
            : (await data.ListAsync(data.Query<Domain.Inventory.Branch>().Where(b => branchIds.Contains(b.Id)), ct))
                .ToDictionary(b => b.Id, b => b.Name);

        // A branch with several default warehouses shows the first one returned; deleted
        // warehouses are excluded.
        var warehouses = branchIds.Count == 0
            ? new Dictionary<Guid, string>()
            : (await data.ListAsync(
                data.Query<Domain.Inventory.Warehouse>().Where(w => branchIds.Contains(w.BranchId) && w.IsDefault && w.DeletedUtc == null), ct))
                .GroupBy(w => w.BranchId)
                .ToDictionary(g => g.Key, g => g.First().Name);

        return terminals.Select(t =>
        {
            // A terminal without a register, or whose register was not loaded, gets null register,
            // branch and warehouse fields.
            var register = registers.FirstOrDefault(r => r.Id == t.RegisterId);

            return new TerminalDto(
                t.Id,
                host.Hide(t.Name),
                t.Platform,
                (TerminalState)t.Status,
                t.RegisteredUtc,
                t.LastSeenUtc,
                t.LastUser,
                t.DecidedBy,
                t.DecidedUtc,
                actor.TerminalId == t.Id,
                register?.Id,
                register?.Name,
                register is null ? null : branches.GetValueOrDefault(register.BranchId),
                register is null ? null : warehouses.GetValueOrDefault(register.BranchId),
                t.OrderTaker);
        }).ToList();
    }

    /// <summary>
    /// True unless the public demo is active; resolved at the moment of asking.
    /// </summary>
    public bool ApprovalRequired => demo?.Active != true;

    /// <summary>
    /// An unknown id raises NotFound before any change is made.
    /// </summary>
    private async Task<RegisteredTerminal> FindAsync(Guid id, CancellationToken ct)
        => await data.FirstOrDefaultAsync(data.Query<RegisteredTerminal>().Where(t => t.Id == id), ct)
           ?? throw AppException.NotFound("terminal.not_found", "El equipo no existe.");
}
