using Microsoft.AspNetCore.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Lanverex.Application;
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Infrastructure.Persistence;

namespace Lanverex.Server.Api;

/// <summary>
/// Errores no controlados de la API (/api/* y la externa /v1/*): se traducen a un estado HTTP y un
/// <c>ApiError</c> legible en vez de un 500 opaco. Los defectos (500) quedan
/// registrados con una referencia que también se devuelve al llamador. El resto
/// de las rutas sigue al manejador global habitual.
/// </summary>
public sealed class ApiExceptionHandler(ILogger<ApiExceptionHandler> logger) : IExceptionHandler
{
    /// <summary>
    /// Returning false leaves the exception to the rest of the pipeline. Returning true means this
    /// handler has written the response.
    /// </summary>
    public async ValueTask<bool> TryHandleAsync(HttpContext context, Exception exception, CancellationToken ct)
    {
        // StartsWithSegments, ignoring case, matches "/api" and "/api/..." but not "/apiary"; "/v1" is the external API.
        if (!context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase)
            && !context.Request.Path.StartsWithSegments("/v1", StringComparison.OrdinalIgnoreCase))
            return false;

        // "S-" plus the first 8 hex digits of a new GUID, in upper case, for example "S-3F2A9C1B".
        // It is shown only in the 500 body and log.
        var reference = "S-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

        // The first matching arm wins. "document.immutable" must come before the general
        // DomainException arm. The unique-constraint guard runs only for exceptions none of the
        // arms above match.
        var (status, error) = exception switch
        {
            AppException a => (StatusFor(a.Kind), new ApiError(a.Code, a.Message)),
            DomainException { Code: "document.immutable" } d => (409, new ApiError(d.Code, d.Message)),
            DomainException d => (400, new ApiError(d.Code, d.Message)),
            // Dos usuarios modificando lo mismo a la vez: gana el primero y al otro
            // se le pide que lo intente de nuevo — no un 500.
            DbUpdateConcurrencyException => (409, new ApiError(
                "data.concurrency", "Otro usuario modificó estos datos al mismo tiempo. Intente de nuevo.")),
            _ when DatabaseErrors.UniqueConstraint(exception) is { } unique => (409, new ApiError(
                "data.duplicate",
                DatabaseErrors.UniqueMessage(context.RequestServices.GetService<LanverexDbContext>()?.Model, unique))),
            // Mensaje genérico al cliente, pero con lo que ocurrió y dónde.
            BadHttpRequestException b => (400, new ApiError("request.invalid", b.Message)),
            _ => (500, new ApiError(
                "server.error",
                $"Error interno del servidor [{reference}] en {context.Request.Method} {context.Request.Path}: {Cause(exception)}"))
        };

        // El resultado del cliente (401, 403, 404, 409…) es normal del funcionamiento;
        // solo lo que de verdad es un defecto se registra como error.
        if (status >= 500)
        {
            // The same reference goes into the log and the reply, so the caller's reference can be
            // found in the log.
            logger.LogError(exception, "Error no controlado [{Reference}] en {Method} {Path}",
                reference, context.Request.Method, context.Request.Path);
        }
        else
        {
            logger.LogInformation("Petición rechazada {Path}: {Code}", context.Request.Path, error.Code);
        }

        // The status must be set before the body is written, because writing sends the headers.
        context.Response.StatusCode = status;
        await context.Response.WriteAsJsonAsync(error, ct);
        return true;
    }

    /// <summary>
    /// La causa de un 500 casi siempre vive muy abajo de la cadena: el mensaje de arriba
    /// es solo «an error occurred while saving the entity changes». Esto lo desenrolla
    /// hasta la excepción que lo origina, para devolverla en el propio <c>ApiError</c> y
    /// no depender del registro.
    /// </summary>
    private static string Cause(Exception exception)
    {
        // Follows InnerException to the end of the chain. Line breaks become spaces, and text over
        // 300 characters is cut to 300 plus "…".
        var inner = exception;
        while (inner.InnerException is { } next) inner = next;
        var message = inner.Message.ReplaceLineEndings(" ");
        return inner.GetType().Name + ": " + (message.Length > 300 ? message[..300] + "…" : message);
    }

    /// <summary>
    /// Any kind not listed falls back to 400.
    /// </summary>
    private static int StatusFor(AppErrorKind kind) => kind switch
    {
        AppErrorKind.Validation => 400,
        AppErrorKind.Unauthorized => 401,
        AppErrorKind.Forbidden => 403,
        AppErrorKind.NotFound => 404,
        AppErrorKind.Conflict => 409,
        AppErrorKind.Locked => 423,
        AppErrorKind.TooManyRequests => 429,
        _ => 400
    };
}
