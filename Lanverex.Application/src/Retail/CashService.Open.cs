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
    public async Task<CashSessionDto> OpenAsync(Actor actor, OpenSessionRequest request, CancellationToken ct = default)
    {
        // Either right is enough to open; with neither, the failure reports the missing cash.close
        // right.
        if (!actor.Has("cash.close") && !actor.Has("sales.create"))
            actor.Require("cash.close");
        var register = await data.FirstOrDefaultAsync(data.Query<CashRegister>().Where(r => r.Id == request.RegisterId
                && r.IsActive && r.DeletedUtc == null), ct)
            ?? throw AppException.NotFound("cash.register_not_found", "Caja no encontrada.");
        await reference.RequireBranchAccessAsync(actor, register.Id, ct);
        var business = await reference.BusinessAsync(ct);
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
        var session = await OpenAsync(actor, register, terminal, fixedRegister, request, ct);
        return ToDto(session, [register]);
    }

}
