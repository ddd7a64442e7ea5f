/*
 * Registers the privacy routes on a route group, each handler first asking ActorResolver for an
 * employee id and throwing UnauthorizedAccessException when one is found. The overview route
 * parses the tenant from the "tenant_id" claim, derives cloud-backup figures from
 * CloudBackupService's catalog for that tenant, and overlays them on the record returned by
 * PrivacyService. The data-request routes list, create and update requests by handing straight to
 * PrivacyService, passing no tenant id of their own.
 */
using Microsoft.AspNetCore.Authorization;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Application.Admin;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints de privacidad: resumen y solicitudes sobre datos personales,
/// permitidos solo al titular (su propio tendero).
/// </summary>
public static class PrivacyEndpoints
{
    public static RouteGroupBuilder MapPrivacy(this RouteGroupBuilder group)
    {
        group.MapGet("/overview",
            async (System.Security.Claims.ClaimsPrincipal user, ActorResolver actor, PrivacyService svc, CloudBackupService backups, CancellationToken ct) =>
            {
            var employeeId = await actor.GetEmployeeIdAsync();
            if (employeeId != null)
                throw new UnauthorizedAccessException("Solo el titular puede consultar esta información.");

            var tenantIdClaim = user.FindFirst("tenant_id")?.Value;
            // A missing claim and an unparsable value both give null here and end in
            // InvalidOperationException.
            var tenantId = Guid.TryParse(tenantIdClaim, out var parsedTenantId) ? parsedTenantId : (Guid?)null;
            if (tenantId == null)
                throw new InvalidOperationException("No se pudo resolver el tenant autenticado.");

            var backupCatalog = await backups.ListForAdminAsync(tenantId.Value);
            var cloudBackupCopies = backupCatalog.Count(item => item.HasCloudCopy);
            // Only entries with a cloud copy and a positive size count, so a null or zero size
            // adds nothing; for example, sizes 500, 0 and 300 sum to 800. An empty catalog yields
            // 0.
            var cloudUploadedBytes = backupCatalog
                .Where(item => item.HasCloudCopy && item.CloudSizeBytes > 0)
                .Select(item => item.CloudSizeBytes!.Value)
                .DefaultIfEmpty(0L)
                .Sum();
            // True when at least one snapshot's CreatedAt plus ApiRetentionDays days falls at or
            // after the current UTC time.
            var lastApiRetainedUnlessLegallyDeleted = backupCatalog.Any(
                item => item.Snapshot.CreatedAt.AddDays(CloudBackupService.ApiRetentionDays) >= DateTime.UtcNow);
            // An empty catalog is checked first because Max throws on an empty sequence; otherwise
            // this is the latest CreatedAt plus the retention days.
            var lastApiRetentionEnd = backupCatalog.Count == 0
                ? (DateTime?)null
                : backupCatalog.Max(item => item.Snapshot.CreatedAt.AddDays(CloudBackupService.ApiRetentionDays));
            // The quota reported is always 0.
            var macCloudQuotaBytes = 0;

            var overview = await svc.GetOverviewAsync(tenantId.Value, ct);
            if (overview == null)
                throw new KeyNotFoundException("No se encontró la información de privacidad.");

            // The with expression copies the service's record, and these five values replace
            // whatever the service put in those fields.
            return overview with
            {
                CloudBackupCopies = cloudBackupCopies,
                CloudUploadedBytes = cloudUploadedBytes,
                MacCloudQuotaBytes = macCloudQuotaBytes,
                LastApiRetainedUnlessLegallyDeleted = lastApiRetainedUnlessLegallyDeleted,
                LastApiRetentionEnd = lastApiRetentionEnd
            };
            });

        group.MapGet("/data-requests",
            async (bool? includeClosed, System.Security.Claims.ClaimsPrincipal user, ActorResolver actor, PrivacyService svc, CancellationToken ct) =>
            {
            var employeeId = await actor.GetEmployeeIdAsync();
            if (employeeId != null)
                throw new UnauthorizedAccessException("Solo el titular puede consultar esta información.");
            // A missing includeClosed parameter counts as false, so only an explicit true asks for
            // closed requests.
            return await svc.ListMyDataRequestsAsync(includeClosed == true, ct);
            });

        group.MapPost("/data-requests",
            async (SaveDataRequestRequest body, System.Security.Claims.ClaimsPrincipal user, ActorResolver actor, PrivacyService svc, CancellationToken ct) =>
            {
            var employeeId = await actor.GetEmployeeIdAsync();
            if (employeeId != null)
                throw new UnauthorizedAccessException("Solo el titular puede consultar esta información.");

            var response = await svc.CreateDataRequestAsync(body, ct);
            return response;
            });

        group.MapPut("/data-requests/{id:guid}",
            async (Guid id, SaveDataRequestRequest body, System.Security.Claims.ClaimsPrincipal user, ActorResolver actor, PrivacyService svc, CancellationToken ct) =>
            {
            var employeeId = await actor.GetEmployeeIdAsync();
            if (employeeId != null)
                throw new UnauthorizedAccessException("Solo el titular puede consultar esta información.");

            var response = await svc.UpdatePendingDataRequestAsync(id, body, ct);
            // A null from the service becomes KeyNotFoundException; the message covers both an
            // unknown id and a request no longer pending.
            if (response == null)
                throw new KeyNotFoundException("Solicitud no encontrada o ya procesada.");
            return response;
            });

        return group;
    }
}
