/*
 * Adds an endpoint filter that gates machine-to-machine routes before their handler runs. It
 * rejects plain HTTP unless the host is localhost or starts with "127.", optionally checks a
 * SHA-256 body checksum, then hands the Authorization, timestamp, nonce and idempotency-key
 * headers to IntegrationAuthenticator with a flag saying whether the path matches a configured
 * integration prefix. The authenticated integration goes into HttpContext.Items["integration"] for
 * handlers to read, and after the handler runs the call is recorded.
 */
using Lanverex.Application.Integrations;
using Lanverex.Contracts;

namespace Lanverex.Server.Auth;

/// <summary>Confidentiality, least privilege, replay protection and full auditing for machine-to-machine calls.</summary>
public static class IntegrationAuth
{
    public static RouteHandlerBuilder RequireIntegration(this RouteHandlerBuilder b)
    {
        b.AddEndpointFilter(async (ctx, next) =>
        {
            if (ctx.HttpContext.Request.IsHttps == false
                && ctx.HttpContext.Request.Host.Host.StartsWith("127.", StringComparison.Ordinal) == false
                && ctx.HttpContext.Request.Host.Host != "localhost")
                return Results.Problem("TLS required.", statusCode: 426);

            // Checksum helps integrators detect copy/paste errors; it is not authentication.
            if (ctx.HttpContext.Request.Headers.TryGetValue("X-Body-Checksum", out var c))
            {
                // Buffering makes the body seekable, so it can be read here and rewound for the
                // handler's model binding.
                ctx.HttpContext.Request.EnableBuffering();
                ctx.HttpContext.Request.Body.Position = 0;
                using var ms = new MemoryStream();
                await ctx.HttpContext.Request.Body.CopyToAsync(ms);
                ctx.HttpContext.Request.Body.Position = 0;
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(ms.ToArray()));
                // Convert.ToHexString yields uppercase, so a lowercase checksum from the client
                // still matches.
                if (!string.Equals(hash, c.ToString(), StringComparison.OrdinalIgnoreCase))
                    return Results.BadRequest("X-Body-Checksum mismatch.");
            }

            var auth = ctx.HttpContext.RequestServices.GetRequiredService<IntegrationAuthenticator>();
            var settings = ctx.HttpContext.RequestServices.GetRequiredService<ApiSettings>();
            var path = ctx.HttpContext.Request.Path.ToString();
            // Trailing slashes are trimmed first: a prefix "/v1/" becomes "/v1" and matches
            // "/v1/stock".
            var granted = settings.Integrations.Any(i => path.StartsWith(i.Prefix.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            var integration = await auth.AuthenticateBasicAsync(
                ctx.HttpContext.Request.Headers.Authorization.FirstOrDefault(), 
                granted,
                ctx.HttpContext.Request.Headers["X-Integration-Timestamp"].FirstOrDefault(),
                ctx.HttpContext.Request.Headers["X-Integration-Nonce"].FirstOrDefault(),
                ctx.HttpContext.Request.Headers["X-Idempotency-Key"].FirstOrDefault(),
                ctx.HttpContext.Request, ctx.HttpContext.RequestAborted);
            // A null result ends the request here, so neither the handler nor RecordAsync runs.
            if (integration is null) return Results.Unauthorized();
            ctx.HttpContext.Items["integration"] = integration;
            var response = await next(ctx);
            // The correlation id falls back to TraceIdentifier, and every non-GET method is
            // flagged as a write.
            await auth.RecordAsync(integration.Id, ctx.HttpContext.Request.Path, ctx.HttpContext.Response.StatusCode,
                ctx.HttpContext.Request.Headers["X-Correlation-Id"].FirstOrDefault() ?? ctx.HttpContext.TraceIdentifier,
                ctx.HttpContext.Request.Headers[SyncHeaders.Trace].FirstOrDefault(),
                !HttpMethods.IsGet(ctx.HttpContext.Request.Method), ctx.HttpContext.RequestAborted);
            return response;
        });
        return b;
    }
}
