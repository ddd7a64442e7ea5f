using Microsoft.Extensions.Options;
using Lanverex.Contracts;
using Lanverex.Server.Hosting;

namespace Lanverex.Server.Middleware;

/// <summary>
/// Cada cliente manda su versión de API en la cabecera. Si queda fuera del
/// rango que acepta el servidor, se devuelve 426 con un código explícito
/// para que la caja sepa qué está desactualizado.
/// </summary>
public sealed class ApiVersionMiddleware(RequestDelegate next, IOptions<ServerOptions> server)
{
    public const string Header = "X-Lanverex-Api-Version";

    public async Task InvokeAsync(HttpContext context)
    {
        // Only /api requests with a numeric header are checked; a missing or non-numeric header
        // passes through. The register's update endpoint is reached whatever its version.
        if (context.Request.Path.StartsWithSegments("/api") &&
            !context.Request.Path.StartsWithSegments("/api/v1/updates/caja") &&
            int.TryParse(context.Request.Headers[Header].ToString(), out var client))
        {
            string? code = null, msg = null;
            // Versions from the configured minimum up to 1 pass. Below that range the register is
            // blamed, and above it the server is.
            if (client < server.Value.MinClientApiVersion) {
                code = "client.outdated";
                msg = "Esta caja tiene una versión anterior que ya no es compatible con el servidor. Actualícela para continuar.";
            } else if (client > 1) {
                code = "server.outdated";
                msg = "El servidor tiene una versión anterior a la de esta caja. Actualice el servidor desde Configuración › Respaldo y actualizaciones.";
            }
            if (code != null) {
                context.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
                // The message is non-null here because it is always set together with the code.
                await context.Response.WriteAsJsonAsync(new ApiError(code, msg!));
                return;
            }
        }
        await next(context);
    }
}
