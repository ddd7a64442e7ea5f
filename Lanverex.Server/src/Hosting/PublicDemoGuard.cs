using Microsoft.AspNetCore.Http;
using Lanverex.Contracts;
namespace Lanverex.Server.Hosting;
/// <summary>
/// The public demonstration store is shared by every visitor. This guard refuses the listed
/// state-changing requests, and every write to an email route, before the handlers see them.
/// </summary>
/// <remarks>
/// Only named write paths are refused, so reads, receipts and PDFs keep working.
/// </remarks>
public sealed class PublicDemoGuard(RequestDelegate next)
{
    /// <summary>
    /// Everything the demo must not let a visitor change.
    /// </summary>
    private static readonly string[] Blocked =
    [
        "api/v1/users", "api/v1/roles", "api/v1/backup",
        "api/v1/license", "api/v1/cloud-backups", "api/v1/privacy", "api/v1/brand",
        "api/v1/updates",
        "api/v1/terminals",
        "api/v1/einvoice/settings", "api/v1/einvoice/ranges",
    ];
    public async Task InvokeAsync(HttpContext context)
    {
        if (IsWrite(context.Request.Method) && Forbidden(context.Request.Path))
        {
            // The refusal is a 403 with an ApiError body, and the next middleware never runs.
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(
                new ApiError("demo.readonly",
                    "En la tienda de demostración esto no se puede cambiar. En su propia tienda sí."));
            return;
        }
        await next(context);
    }
    /// <summary>
    /// GET, HEAD and OPTIONS always pass. Every other method counts as a write.
    /// </summary>
    private static bool IsWrite(string method) =>
        !HttpMethods.IsGet(method) && !HttpMethods.IsHead(method) && !HttpMethods.IsOptions(method);
    private static bool Forbidden(PathString path)
    {
        var value = path.Value ?? "";
        // Any path ending in /email is refused whatever its prefix, for example a POST to
        // /api/v1/sales/5/email.
        if (value.TrimEnd('/').EndsWith("/email", StringComparison.OrdinalIgnoreCase)) return true;
        // Matches whole segments: "api/v1/users" covers /api/v1/users/5 but not /api/v1/usersx.
        return Blocked.Any(prefix => path.StartsWithSegments("/" + prefix.TrimStart('/'), StringComparison.OrdinalIgnoreCase));
    }
}
