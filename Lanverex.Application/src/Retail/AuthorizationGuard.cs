using Lanverex.Application.Abstractions;
using Lanverex.Domain.Auditing;

namespace Lanverex.Application.Retail;

/// <summary>
/// Quién puede ejecutar una acción que el cajero no puede: un supervisor que la
/// autoriza y que aparece en los registros como quien la aprobó.
///
/// La autorización vale para una sola ejecución, no para que todo lo que siga en el
/// turno la herede.
/// </summary>
public sealed class AuthorizationGuard(IDataStore data, IClock clock)
{
    /// <summary>Lapso dentro del cual una autorización sigue valiendo.</summary>
    public static readonly TimeSpan Validity = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Que el actor tenga el permiso, o que alguien lo tenga y lo autorice.
    /// </summary>
    public async Task<Guid?> RequireAsync(
        Actor actor, string permission, Guid? authorizationId, string action, CancellationToken ct)
    {
        // An actor holding the permission gets null and consumes no authorization.
        if (actor.Has(permission)) return null;
        return await RequireSupervisorAsync(actor, permission, authorizationId, action, ct);
    }

    /// <summary>
    /// Que un supervisor haya autorizado al actor para ese permiso.
    /// </summary>
    public async Task<Guid?> RequireSupervisorAsync(
        Actor actor, string permission, Guid? authorizationId, string action, CancellationToken ct)
    {
        if (authorizationId is not Guid id)
            throw AppException.Forbidden(
                "auth.supervisor_required", "Esta acción requiere autorización de un supervisor.");

        // The lookup is by id alone, so any audit row can be found here; the checks below decide
        // whether it counts.
        var entry = await data.FirstOrDefaultAsync(
            data.Query<AuditEntry>().Where(a => a.Id == id), ct);

        // The time is read once so the validity check and the consumption record use the same
        // instant.
        var now = clock.UtcNow;

        // La referencia no es más que el id de una fila que ya existe. Por eso hay
        // que exigir que la fila sea una autorización de ese permiso, pedida por este
        // mismo usuario y todavía vigente: de otro modo quien la recibió se la pasa a
        // quien no la tiene y la autorización no vale nada.
        if (entry is not
            {
                // The permission must match exactly and case-sensitively. An entry exactly ten
                // minutes old still passes, because only an older one is rejected.
                Action: "auth.supervisor_authorized",
                UserId: { } requestedById,
            } ||
            requestedById != actor.UserId ||
            !string.Equals(entry.AuthorizedPermission, permission, StringComparison.Ordinal) ||
            entry.OccurredUtc < now - Validity)
            throw AppException.Forbidden(
                "auth.authorization_invalid",
                "La autorización de supervisor no es válida para esta acción o ya venció.");

        // Cada autorización vale para una sola ejecución. Si pudiera reusarse dentro
        // de la ventana, una autorización aprobada para una anulación serviría también
        // para otra en ese mismo minuto, y los registros dirían que la aprobó
        // cuando no se la pidió para eso.
        if (await data.AnyAsync(
                data.Query<ConsumedAuthorization>().Where(c => c.AuthorizationId == id), ct))
            throw AppException.Forbidden("auth.authorization_used", "Esa autorización ya se usó. Pida una nueva.");

        // The record stores the action, and a later call with the same id is refused by the check
        // above. The approver's id is returned, not the requester's.
        data.Add(new ConsumedAuthorization(id, action, now));
        return entry.AuthorizedById;
    }
}
