using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
namespace Lanverex.Server.Hosting;
/// <summary>
/// Security headers on every response: no sniffing, same-origin referrers and framing, and a
/// content security policy — a strict one for the API, the page one for everything else.
/// </summary>
public sealed class SecurityHeadersMiddleware(RequestDelegate next)
{
    private const string BasePagePolicy =
        "default-src 'self'; script-src 'self' 'unsafe-eval'; style-src 'self' 'unsafe-inline'; " +
        "img-src 'self' data: blob: http: https:; media-src 'self' blob: http: https:; font-src 'self' data:; " +
        "connect-src 'self' ws: wss:; frame-src 'self' blob: data:; object-src 'none'; base-uri 'self'; " +
        "form-action 'self'; frame-ancestors 'self'";
    public const string ApiPolicy =
        "default-src 'none'; style-src 'unsafe-inline'; img-src 'self' data:; frame-ancestors 'self'; sandbox";
    /// <summary>The inline handlers the pages use; each is allowed by its hash.</summary>
    public static readonly string[] InlineHandlers =
    [
        "Blazor.reconnect().then(ok => ok || location.reload())",
        "location.reload()",
    ];
    /// <summary>
    /// 'unsafe-hashes' is what lets a hash allow an inline event handler. Each text in
    /// InlineHandlers must equal the markup byte for byte, or the browser blocks it.
    /// </summary>
    public static readonly string PagePolicy = BasePagePolicy.Replace(
        "script-src 'self'",
        "script-src 'self' 'unsafe-hashes' " + string.Join(' ', InlineHandlers.Select(Sha256Source)));
    private static readonly ConcurrentDictionary<string, string> ImportMapPolicies = new();
    /// <summary>
    /// Yields a CSP hash source: 'sha256-' plus the base64 of the UTF-8 digest.
    /// </summary>
    private static string Sha256Source(string text) =>
        "'sha256-" + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text))) + "'";
    /// <summary>
    /// A page with an import map carries it as an inline script, so its hash joins the policy.
    /// </summary>
    private static string PageWithImportMap(HttpContext context)
    {
        var importMap = context.GetEndpoint()?.Metadata.GetMetadata<ImportMapDefinition>();
        if (importMap is null) return PagePolicy;
        // Line endings become "\n" before hashing. One policy is cached for each distinct import
        // map text.
        return ImportMapPolicies.GetOrAdd(importMap.ToString().ReplaceLineEndings("\n"),
            json => PagePolicy.Replace("script-src 'self'", "script-src 'self' " + Sha256Source(json)));
    }
    public Task InvokeAsync(HttpContext context)
    {
        // OnStarting sets the headers just before the response starts, so they also reach
        // responses written by later middleware.
        context.Response.OnStarting(() =>
        {
            var headers = context.Response.Headers;
            headers.XContentTypeOptions = "nosniff";
            headers["Referrer-Policy"] = "same-origin";
            headers.XFrameOptions = "SAMEORIGIN";
            // Paths under /api get the sandboxed policy, and everything else gets the page one.
            headers.ContentSecurityPolicy = context.Request.Path.StartsWithSegments("/api")
                ? ApiPolicy
                : PageWithImportMap(context);
            return Task.CompletedTask;
        });
        return next(context);
    }
}
