/*
 * Lets a requester act on one permission by having a supervisor confirm with a fingerprint or PIN.
 * Denials counted from the audit log throttle attempts, both within a configured window and over
 * 24 hours. Every outcome is written as an audit entry and saved, denials before throwing. A
 * successful check returns the id of its audit entry.
 */
using Microsoft.Extensions.Options;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Auth;

public sealed class SupervisorAuthorizationService(
    IUserRepository users,
    IRoleRepository roles,
    IPasswordHasher hasher,
    IAuditLog audit,
    IClock clock,
    IUnitOfWork uow,
    FingerprintService fingerprints,
    IOptions<SecurityOptions> options)
{
    private readonly SecurityOptions _opt = options.Value;

    public const string DeniedMessage = "No se pudo autorizar. Revise el PIN o la huella, o pida ayuda a otro supervisor.";

    public async Task<SupervisorAuthorizationDto> AuthorizeAsync(
        Actor requester, SupervisorAuthorizationRequest request, CancellationToken ct = default)
    {
        if (!Permissions.IsKnown(request.Permission))
            throw new AppException(AppErrorKind.Validation, "auth.unknown_permission", "Permiso desconocido.");
        if (string.IsNullOrWhiteSpace(request.Reason))
            throw new AppException(AppErrorKind.Validation, "auth.reason_required", "Indique el motivo.");

        var now = clock.UtcNow;
        // With a 10-minute window and now at 12:00, denials are counted from 11:50 onward.
        var since = now.AddMinutes(-_opt.SupervisorWindowMinutes);
        var failures = await audit.CountSinceAsync("auth.supervisor_denied", requester.UserId, since, ct);
        // Uses >=, so with a maximum of 5 the request after the fifth denial in the window is
        // rejected before any identification is attempted.
        if (failures >= _opt.SupervisorMaxFailures)
            throw new AppException(AppErrorKind.TooManyRequests, "auth.supervisor_throttled",
                "Demasiados intentos de autorización. Espere unos minutos.");

        // Cooldown duro diario por cuenta logueada (en base a la bitácora, sobrevive al reinicio).
        if (_opt.SupervisorMaxFailuresPerDay > 0
            && await audit.CountSinceAsync("auth.supervisor_denied", requester.UserId, now.AddHours(-24), ct)
               >= _opt.SupervisorMaxFailuresPerDay)
            throw new AppException(AppErrorKind.TooManyRequests, "auth.supervisor_throttled",
                "Demasiados intentos de autorización hoy. Pida a un administrador que revise la bitácora.");

        // Built before identification so that denied entries also record the permission and
        // reason.
        var details = "permiso=" + request.Permission + "; motivo=" + request.Reason.Trim();
        User? supervisor;
        if (request.Fingerprint is not null)
        {
            supervisor = await fingerprints.IdentifyAsync(request.Fingerprint, ct);
            if (supervisor is null || !supervisor.IsActive || !supervisor.AllowsFingerprint || supervisor.IsLocked(now))
                await DenyAsync(requester, null, details + "; rechazo=huella no reconocida", now, ct);
            // Only reached on a recognized fingerprint, because DenyAsync always throws.
            details += "; con huella";
        }
        else
        {
            // An empty PIN skips the lookup and leaves supervisor null, so the short-circuit below
            // never verifies a null PIN.
            supervisor = string.IsNullOrEmpty(request.Pin)
                ? null
                : await users.FindByPinLookupAsync(hasher.ComputeLookup(request.Pin), ct);
            // Misma respuesta para PIN desconocido o incorrecto: nada de enumeración.
            if (supervisor is null || !supervisor.IsActive || supervisor.IsLocked(now)
                || !hasher.Verify(request.Pin!, supervisor.PinHash))
                await DenyAsync(requester, null, details + "; rechazo=PIN incorrecto", now, ct);
        }

        // The null-forgiving operator holds because every earlier path with a null supervisor
        // ended in DenyAsync. When the role is not already loaded on the user, it is read from the
        // repository by RoleId.
        var role = supervisor!.Role ?? await roles.GetAsync(supervisor.RoleId, ct);
        if (role is null || !role.Has(request.Permission))
            await DenyAsync(requester, supervisor.Id, details + "; rechazo=sin el permiso", now, ct);

        // The supervisor's id and the requester's terminal are recorded. The entry's Id is
        // returned to the caller as the authorization reference.
        var entry = new AuditEntry(now, "auth.supervisor_authorized", requester.UserId, supervisor.Id,
            requester.Terminal, details, request.Permission);
        audit.Add(entry);
        await uow.SaveChangesAsync(ct);
        return new SupervisorAuthorizationDto(entry.Id, supervisor.Id, supervisor.DisplayName, now);
    }

    /// <summary>
    /// Saves the denial before throwing so it counts toward the throttle limits even though the
    /// request fails.
    /// </summary>
    private async Task DenyAsync(Actor requester, Guid? supervisorId, string details,
        DateTime now, CancellationToken ct)
    {
        audit.Add(new AuditEntry(now, "auth.supervisor_denied", requester.UserId, supervisorId,
            requester.Terminal, details, null));
        await uow.SaveChangesAsync(ct);
        // Every rejection cause gets the same message; the specific cause is only in the audit
        // details.
        throw AppException.Forbidden("auth.supervisor_denied", DeniedMessage);
    }
}
