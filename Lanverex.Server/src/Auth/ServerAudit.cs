using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Auditing;

namespace Lanverex.Server.Auth;

/// <summary>
/// Actions recorded by the server itself rather than a module handler.
/// </summary>
public static class ServerAudit
{
    /// <summary>The recovery key was shown to its holder.</summary>
    public const string RecoveryKeyViewed = "backup.recovery_key_viewed";

    /// <summary>A self-update was applied.</summary>
    public const string ServerUpdateApplied = "system.update_applied";

    /// <summary>The license changed.</summary>
    public const string LicenseChanged = "license.changed";

    public static async Task WriteAsync(HttpContext http, string action, string details)
    {
        var services = http.RequestServices;
        // A missing or non-GUID subject records the entry with no user instead of failing the
        // request.
        Guid? userId = Guid.TryParse(http.User.FindFirstValue("sub"), out var parsed) ? parsed : null;
        services.GetRequiredService<IAuditLog>().Add(new AuditEntry(
            services.GetRequiredService<IClock>().UtcNow,
            action,
            userId,
            null,
            http.User.FindFirstValue("term"),
            details));
        // The entry is committed here, not at the end of the request, and the request's
        // cancellation token can abort the save.
        await services.GetRequiredService<IUnitOfWork>().SaveChangesAsync(http.RequestAborted);
    }
}
