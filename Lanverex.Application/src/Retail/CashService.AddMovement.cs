using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Modules;

namespace Lanverex.Application.Retail;

/// <summary>Caja: abrir y cerrar el día, contar el efectivo y dejar constancia de quién y cuándo lo hizo.</summary>
public sealed partial class CashService
{
    /// <summary>
    /// Registra una entrada o salida del efectivo. Toda caja la lleva; el concepto es obligatorio,
    /// y se queda siempre escrito quién la hizo y a qué hora.
    /// </summary>
    public async Task<CashMovementDto> AddMovementAsync(Actor actor, Guid sessionId, CashMovementRequest request, CancellationToken ct = default)
    {
        // Either permission is enough: holders of sales.create pass, and everyone else must hold
        // cash.close.
        if (!actor.Has("sales.create"))
            actor.Require("cash.close");
        var conceptId = request.ConceptId ?? throw new AppException(AppErrorKind.Validation, "cash.concept_required", "Elija el concepto de la entrada o la salida.");
        // Soft-deleted or inactive concepts count as missing. The concept is read before the
        // session, so a bad concept fails without touching the till.
        var concept = await data.FirstOrDefaultAsync(data.Query<CashConcept>()
                          .Where(c => c.Id == conceptId && c.DeletedUtc == null && c.IsActive), ct)
                      ?? throw AppException.NotFound("cash.concept_not_found", "Ese concepto ya no existe o está inactivo. Elija otro.");
        // Un «anticipo» entra o sale por caja igual que cualquier otra entrada o salida, pero va a nombre
        // de un empleado y se le descuenta en la nómina: sin el módulo no hay a quién (ni por dónde) descontárselo.
        if (concept.Use == CashConceptUse.EmployeeAdvance && modules.IsEnabled(ModuleKind.Payroll))
            throw new AppException(AppErrorKind.Validation, "cash.employee_advance", $"«{concept.Name}» se registra a nombre del empleado para descontárselo en la nómina: elija el empleado.");
        // A name made only of spaces counts as missing. The name itself is passed on untrimmed.
        if (concept.AsksThirdParty && string.IsNullOrWhiteSpace(request.ThirdPartyName))
            throw new AppException(AppErrorKind.Validation, "cash.third_party_required", $"Indique a nombre de quién va «{concept.Name}».");
        // A blank reason falls back to the concept's name, and a given one is trimmed.
        var reason = string.IsNullOrWhiteSpace(request.Reason) ? concept.Name : request.Reason.Trim();

        return await AddMovementAsync(actor, sessionId, request, reason, concept, ct);
    }
}
