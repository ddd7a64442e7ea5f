using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;

namespace Lanverex.Server.Tunnel;

/// <summary>
/// La única puerta para lo que llega por el túnel. Mientras el acceso esté apagado no atiende nada.
/// </summary>
public sealed class RemoteAccessGate(RequestDelegate next, IRemoteAccessSettings settings)
{
    // La API otra vez desde Internet, con el menor poder del mundo.
    // Todo lo demás por el túnel solo son las pantallas, y las pantallas
    // se identifican contra la API: sin sesión, todo eso responde 401.
    // Cada línea de aquí es un riesgo aceptado, hecho constar.
    private static readonly (string Method, string Path, bool Exact)[] Anonymous =
    [
        ("GET",  "/api/v1/info", true),
        ("GET",  "/api/v1/brand", true),             // el logo para la pantalla de búsqueda
        ("GET",  "/brand/", false),                  // los archivos estáticos de marca
        ("GET",  "/api/v1/setup", true),            // decide a dónde lleva la pantalla de acceso
        ("GET",  "/api/v1/auth/users", true),       // hay que elegir con quién se entra
        ("POST", "/api/v1/auth/pin", true),
        ("POST", "/api/v1/auth/refresh", true),
        ("GET",  "/api/v1/license", true),          // si esto fuera 401 la Terminal vería una
                                                    // licencia caducada y se cerraría sola
        // El catálogo tiene imágenes: sin estos dos la Terminal no las cargaba por el túnel.
        // Lo configurado aquí sale en internet, sea o no secreto.
        ("GET",  "/api/v1/products/", false),       // los {id}/image
        ("GET",  "/api/v1/payment-methods/", false), // los {id}/qr
    ];

    /// <summary>
    /// A prefix entry matches only if the path also ends in "/image" or "/qr". The exception is
    /// "/brand/", which lets any file under it through. Exact entries skip this suffix check. For
    /// example, GET /api/v1/products/7/image passes and GET /api/v1/products/7 does not.
    /// </summary>
    internal static bool IsAnonymousAllowed(string method, string path) =>
        Anonymous.Any(a => a.Method.Equals(method, StringComparison.OrdinalIgnoreCase) &&
            (a.Exact ? path.Equals(a.Path, StringComparison.OrdinalIgnoreCase) : path.StartsWith(a.Path, StringComparison.OrdinalIgnoreCase)) &&
            // Los prefijos de /products y /payment-methods solo valen para
            // "/image" y "/qr", que cuelgan de un id.
            (a.Exact || a.Path == "/brand/" || path.EndsWith("/image", StringComparison.OrdinalIgnoreCase) || path.EndsWith("/qr", StringComparison.OrdinalIgnoreCase)));

    public async Task InvokeAsync(HttpContext context)
    {
        // Lo de casa entra como siempre.
        if (context.Features.Get<RemoteOriginFeature>() is null)
        {
            await next(context);
            return;
        }

        // This is checked before any session check, so while remote access is off even a signed-in
        // remote user gets 503.
        if (!settings.Enabled)
        {
            await RefuseAsync(context, 503, "remote.disabled", "El acceso desde Internet está apagado en el equipo del local.");
            return;
        }

        var path = context.Request.Path.Value ?? "";

        // Por el túnel, la API, los estáticos de marca y los hubs piden sesión salvo las puertas de
        // arriba. /api/externa/v1/ se queda aparte: cada línea lleva su llave y sus límites.
        // Las pantallas pasan y se identifican contra la API.
        var app = path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/brand/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/hubs/", StringComparison.OrdinalIgnoreCase);

        if (app && !path.StartsWith("/api/externa/v1/", StringComparison.OrdinalIgnoreCase))
        {
            if (context.User.Identity?.IsAuthenticated != true && !IsAnonymousAllowed(context.Request.Method, path))
            {
                // Con un token que ya no vale, 401 para que se renueve la sesión; sin token, 403.
                var withToken = context.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase);
                if (withToken)
                    await RefuseAsync(context, 401, "auth.required", "Debe iniciar sesión de nuevo.");
                else
                    await RefuseAsync(context, 403, "remote.not_available", "Esto no está disponible desde Internet.");
                return;
            }
        }

        await next(context);
    }

    private static async Task RefuseAsync(HttpContext context, int status, string code, string message)
    {
        context.Response.StatusCode = status;

        // API and hub callers, or any client that accepts JSON, get an ApiError body. Browsers get
        // a minimal HTML page.
        if (context.Request.Path.StartsWithSegments("/api") ||
            context.Request.Path.StartsWithSegments("/hubs") ||
            context.Request.Headers.Accept.ToString().Contains("application/json"))
        {
            await context.Response.WriteAsJsonAsync(new ApiError(code, message));
            return;
        }

        context.Response.ContentType = "text/html; charset=utf-8";
        // The product name and the message are both HTML-encoded. Without a brand provider the
        // title comes out empty.
        await context.Response.WriteAsync($"<!doctype html><html lang=\"es\"><meta charset=\"utf-8\"><title>{System.Net.WebUtility.HtmlEncode(context.RequestServices.GetService<IBrandProvider>()?.Current.ProductName)}</title>" +
            $"<body style=\"font-family:system-ui;display:grid;place-items:center;min-height:90vh\"><p>{System.Net.WebUtility.HtmlEncode(message)}</p></body></html>");
    }
}
