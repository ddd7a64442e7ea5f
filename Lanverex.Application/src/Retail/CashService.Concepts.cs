/*
 * Validates and stores a cash concept. The request's account code is normalized and must name an
 * existing ledger account that allows posting. The name must not repeat among undeleted concepts
 * with the same flow. An id loads and updates the undeleted concept, while no id builds a new one
 * and adds it. Either path queues an audit entry, and one SaveChangesAsync commits both before a
 * DTO with the account's name is returned.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;

namespace Lanverex.Application.Retail;

/// <summary>
/// Los conceptos de caja: cada uno nombra la <b>cuenta</b> a la que carga un cobro
/// o un pago (validada como cuenta de movimiento) y si el cobro lleva titular.
/// </summary>
public sealed partial class CashService
{
    /// <summary>Crea un concepto nuevo (<paramref name="id"/> <c>null</c>) o corrige uno
    /// existente.</summary>
    public async Task<CashConceptDto> SaveConceptAsync(
        Actor actor, Guid? id, SaveCashConceptRequest request, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        // A null account code is turned into an empty string before normalizing, so the lookup
        // below still runs.
        var code = LedgerAccount.NormalizeCode(request.Account ?? "");
        var account = await data.FirstOrDefaultAsync(data.Query<LedgerAccount>().Where(a => a.Code == code), ct);
        if (account is null)
            throw new AppException(AppErrorKind.Validation, "cash.concept_account", $"La cuenta {code} no existe en el plan de cuentas.");
        if (!account.AllowsPosting)
            throw new AppException(AppErrorKind.Validation, "cash.concept_account_level", $"La cuenta {code} es de grupo: use una subcuenta (6 dígitos o más).");
        var name = (request.Name ?? "").Trim();
        // Names are compared case-insensitively by upper-casing both sides. On update, the
        // concept's own row is excluded by its id. On create, the id is compared against
        // Guid.Empty.
        if (await data.AnyAsync(data.Query<CashConcept>().Where(c => c.DeletedUtc == null
                && c.Id != (id ?? Guid.Empty) && c.Flow == (CashMovementType)request.Flow
                && c.Name.ToUpper() == name.ToUpper()), ct))
            throw AppException.Conflict("cash.concept_duplicate", $"Ya hay un concepto llamado «{name}».");
        CashConcept concept;
        if (id.HasValue)
        {
            var existing = id.GetValueOrDefault();
            concept = await data.FirstOrDefaultAsync(data.Query<CashConcept>().Where(
                      c => c.Id == existing && c.DeletedUtc == null), ct)
                      ?? throw AppException.NotFound("cash.concept_not_found", "Concepto no encontrado.");
            concept.Update(name, (CashMovementType)request.Flow, code, request.AsksThirdParty, request.IsActive, request.SortOrder);
        }
        else
        {
            concept = new CashConcept(name, (CashMovementType)request.Flow, code, request.AsksThirdParty, request.SortOrder);
            // The constructor takes no active flag, so a new inactive concept is built first and
            // then set inactive by calling Update with false.
            if (!request.IsActive) concept.Update(name, (CashMovementType)request.Flow, code, request.AsksThirdParty, false, request.SortOrder);
            data.Add(concept);
        }
        audit.Add(new AuditEntry(clock.UtcNow, ConceptSaved, actor.UserId, null, actor.Terminal,
            $"{concept.Name}: cuenta {code}", null));
        await uow.SaveChangesAsync(ct);
        // The last field is true only when the concept's Use is EmployeeAdvance.
        return new CashConceptDto(concept.Id, concept.Name, (CashFlow)concept.Flow, concept.Account, account.Name,
            concept.AsksThirdParty, concept.IsActive, concept.SortOrder,
            concept.Use == CashConceptUse.EmployeeAdvance);
    }
}
