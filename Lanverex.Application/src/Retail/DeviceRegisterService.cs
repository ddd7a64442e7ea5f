using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

/// <summary>
/// Cada equipo entra a su caja de forma independiente bajo su propio código. El cobro y el
/// cierre ocurren en esa caja, por lo que a nadie se le exige un cierre remoto ajeno ni se
/// entrega una caja ya ocupada.
///
/// Crear una caja nueva es un acto administrativo y exige permiso.
/// </summary>
public sealed class DeviceRegisterService(IDataStore data, IUnitOfWork uow, IAuditLog audit, IClock clock, AuthorizationGuard guard, ReferenceData reference)
{
    private readonly IDataStore data = data;
    private readonly IUnitOfWork uow = uow;
    private readonly IAuditLog audit = audit;
    private readonly IClock clock = clock;
    private readonly AuthorizationGuard guard = guard;
    private readonly ReferenceData reference = reference;

    public const string RegisterCreated = "stores.register_saved";

    public async Task<RegisterDto> ChooseAsync(Actor actor, ChooseDeviceRegisterRequest request, CancellationToken ct = default)
    {
        if (actor.TerminalId is not { } terminalId)
        {
            throw AppException.Conflict("device.not_registered", "Este equipo no está registrado. Vuelva a ingresar desde la app.");
        }

        var terminal = await data.FirstOrDefaultAsync<RegisteredTerminal>(data.Query<RegisteredTerminal>().Where(t => t.Id == terminalId), ct)
            ?? throw AppException.NotFound("device.not_registered", "Este equipo no está registrado. Vuelva a ingresar desde la app.");

        // Un equipo nunca maneja dos cajas: elegimos para terminar, no para añadir.
        if (terminal.RegisterId is { } current && await data.AnyAsync(data.Query<CashRegister>().Where(r => r.Id == current && r.IsActive && r.DeletedUtc == null), ct))
        {
            // Reached only while the assigned register is active and not deleted; a terminal whose
            // register was deactivated or deleted may choose again.
            throw AppException.Conflict("device.has_register", "Este equipo ya tiene caja. Un administrador la cambia en Configuración › Equipos autorizados.");
        }

        CashRegister register;

        if (request.RegisterId is { } registerId)
        {
            // Elegir una caja ocupada por otro equipo es válido: cada operador trabaja en la suya.
            register = await data.FirstOrDefaultAsync<CashRegister>(data.Query<CashRegister>().Where(r => r.Id == registerId && r.IsActive && r.DeletedUtc == null), ct)
                ?? throw AppException.NotFound("cash.register_not_found", "Esa caja no existe o está inactiva.");

            // On this path branch access is checked here; on the creation path ResolveBranchAsync
            // limits the branch instead.
            await reference.RequireBranchAccessAsync(actor, register.Id, ct);
        }
        else
        {
            // The same trimmed, Names.Upper form is both checked for duplicates and stored.
            var name = Names.Upper((request.NewRegisterName ?? string.Empty).Trim());
            if (name.Length == 0)
            {
                throw new AppException(AppErrorKind.Validation, "register.name", "Escriba el nombre de la caja.");
            }

            var branch = await this.ResolveBranchAsync(actor, request.BranchId, ct);

            // El nombre sigue siendo obligatorio, pero no puede repetirse dentro de una misma sede.
            if (await data.AnyAsync(data.Query<CashRegister>().Where(r => r.Name == name && r.BranchId == branch.Id && r.DeletedUtc == null), ct))
            {
                throw AppException.Conflict("register.name_taken", $"Ya existe la caja {name} en {branch.Name}. Elíjala en «Seleccionar caja».");
            }

            // Permission is requested only after the name and duplicate checks pass, so those
            // errors never ask for authorization.
            await guard.RequireAsync(actor, "stores.manage", request.AuthorizationId, $"Crear la caja {name}", ct);

            // The code is unique across all registers, including deleted ones.
            var code = await NextCodeAsync(ct);
            register = new CashRegister(code, name, branch.Id);
            data.Add(register);

            audit.Add(new AuditEntry(clock.UtcNow, RegisterCreated, actor.UserId, null, actor.Terminal,
                $"{register.Code} {name} desde la caja de {terminal.Name}"));
        }

        // Nothing is persisted before SaveChangesAsync, so a throw anywhere above leaves no
        // register, assignment or audit entry.
        terminal.AssignRegister(register.Id);
        audit.Add(new AuditEntry(clock.UtcNow, "terminals.register_assigned", actor.UserId, null, actor.Terminal, $"{terminal.Name}: {register.Name}"));

        await uow.SaveChangesAsync(ct);

        var branchName = (await data.FirstOrDefaultAsync(data.Query<Branch>().Where(b => b.Id == register.BranchId).Select(b => b.Name), ct))!;

        return new RegisterDto(register.Id, register.Code, register.Name, register.BranchId, branchName, (FiscalChannelKind)register.FiscalChannel);
    }

    /// <summary>
    /// Sede en la que se abre la caja: la que se indique, o si no la principal, o la primera
    /// que el usuario pueda usar.
    /// </summary>
    private async Task<Branch> ResolveBranchAsync(Actor actor, Guid? branchId, CancellationToken ct)
    {
        var user = await data.FirstOrDefaultAsync<User>(data.Query<User>().Where(u => u.Id == actor.UserId), ct);
        var all = await data.ListAsync(data.Query<Branch>().Where(b => b.IsActive), ct);
        // A missing user or a null BranchIds makes every active branch usable.
        var usable = all.Where(b => user?.BranchIds is null || user.CanUseBranch(b.Id)).ToList();

        if (branchId is { } requested)
        {
            return usable.FirstOrDefault(b => b.Id == requested)
                ?? throw AppException.Forbidden("register.branch_not_allowed", "No puede crear cajas en esa sede.");
        }

        if (usable.Count == 0)
        {
            throw AppException.Conflict("branch.none", "No hay una sede activa en la que pueda crear la caja.");
        }

        var main = await reference.DefaultBranchAsync(ct);
        // The default branch is used only if the user may use it; otherwise the first usable
        // branch in list order.
        return usable.FirstOrDefault(b => b.Id == main.Id) ?? usable[0];
    }

    /// <summary>Primer CAJAn, desde la cantidad de cajas + 1, que no exista ya.</summary>
    private async Task<string> NextCodeAsync(CancellationToken ct)
    {
        // Deleted and inactive registers are counted too, and comparison ignores case, so "caja3"
        // blocks CAJA3.
        var used = (await data.ListAsync(data.Query<CashRegister>().Select(r => r.Code), ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // With codes {CAJA1, CAJA3}, n starts at 3, which is taken, so CAJA4 is returned.
        var n = used.Count + 1;
        while (used.Contains($"CAJA{n}"))
        {
            n++;
        }

        return $"CAJA{n}";
    }
}
