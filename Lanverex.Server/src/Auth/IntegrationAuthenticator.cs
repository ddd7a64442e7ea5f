using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Lanverex.Application;
using Lanverex.Application.Integrations;

namespace Lanverex.Server.Auth;

/// <summary>Headers the integrations send beside their key.</summary>
public static class SyncHeaders
{
    /// <summary>The integrator's own trace id, kept beside the correlation id in the call's record.</summary>
    public const string Trace = "X-Lanverex-Trace";
}

/// <summary>
/// The external API's reach (<c>Lanverex:Api</c>): the path prefixes open to integration keys.
/// </summary>
public sealed class ApiSettings
{
    public List<ApiIntegrationPrefix> Integrations { get; set; } = [new() { Prefix = "/v1/" }];
}

public sealed class ApiIntegrationPrefix
{
    public string Prefix { get; set; } = "";
}

/// <summary>An integration key that passed: its id (for the usage count), who it acts as and the write's idempotency key.</summary>
public sealed record AuthenticatedIntegration(Guid Id, IntegrationCaller Caller, string? IdempotencyKey = null);

/// <summary>
/// Checks a machine-to-machine call (<see cref="IntegrationAuth.RequireIntegration"/>): the key in
/// HTTP Basic (the password, or the whole credential) or after <c>Bearer</c>, known and active
/// (<see cref="IntegrationService.AuthenticateAsync"/>); a timestamp within five minutes and a nonce
/// not seen before, when sent; and the integration's per-minute budget. Any failure is a refusal
/// without detail.
/// </summary>
public sealed class IntegrationAuthenticator(IntegrationService integrations, ExternalApiRateLimiter limiter,
    TimeProvider time, ILogger<IntegrationAuthenticator> logger)
{
    private static readonly TimeSpan Skew = TimeSpan.FromMinutes(5);
    private static readonly ConcurrentDictionary<string, DateTimeOffset> Nonces = new();

    public async Task<AuthenticatedIntegration?> AuthenticateBasicAsync(string? authorization, bool granted, string? timestamp,
        string? nonce, string? idempotencyKey, HttpRequest request, CancellationToken ct)
    {
        var bearer = authorization?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true;
        if (!granted || authorization is null || !bearer && !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string credential;
        try
        {
            credential = bearer ? authorization[7..].Trim() : Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..].Trim()));
        }
        catch (FormatException)
        {
            return null;
        }

        var now = time.GetUtcNow();
        if (timestamp is not null && (!TryParseTime(timestamp, out var sent) || (now - sent).Duration() > Skew))
        {
            return null;
        }

        IntegrationCaller caller;
        try
        {
            caller = await integrations.AuthenticateAsync(credential[(credential.IndexOf(':') + 1)..],
                request.HttpContext.Connection.RemoteIpAddress?.ToString(), ct);
        }
        catch (AppException)
        {
            return null;
        }

        var id = caller.Integration.Id;
        if (nonce is not null)
        {
            foreach (var old in Nonces.Where(n => now - n.Value > Skew * 2).Select(n => n.Key).ToList())
            {
                Nonces.TryRemove(old, out _);
            }

            // A nonce already seen for this integration is a replay.
            if (!Nonces.TryAdd(id + ":" + nonce, now))
            {
                return null;
            }
        }

        return limiter.TryAcquire(id, caller.Integration.RatePerMinute) ? new AuthenticatedIntegration(id, caller, idempotencyKey) : null;
    }

    /// <summary>Counts the call in the integration's daily usage (a read, or a write) and logs it with its ids and result.</summary>
    public async Task RecordAsync(Guid integrationId, PathString path, int status, string correlationId, string? trace, bool write, CancellationToken ct)
    {
        logger.LogInformation("API externa {Integration} {Path} {Status} correlación {Correlation} traza {Trace}",
            integrationId, path.Value, status, correlationId, trace);
        await integrations.CountAsync(integrationId, write, ct);
    }

    private static bool TryParseTime(string value, out DateTimeOffset time)
    {
        if (long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
        {
            time = DateTimeOffset.FromUnixTimeSeconds(seconds);
            return true;
        }

        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out time);
    }
}

/// <summary>
/// The "Basic" scheme the external routes name: it signs no one in, since
/// <see cref="IntegrationAuth.RequireIntegration"/> checks the key and answers its own 401.
/// </summary>
public sealed class IntegrationBasicHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync() => Task.FromResult(AuthenticateResult.NoResult());
}

public static class Authz
{
    /// <summary>
    /// Names the integration scope a route belongs to. The scope itself is enforced by the
    /// external services on the caller (<see cref="ExternalInventoryService"/>).
    /// </summary>
    public static RouteHandlerBuilder RequireScope(this RouteHandlerBuilder b, string scope) =>
        b.WithMetadata(new IntegrationScopeMetadata(scope));

    public sealed record IntegrationScopeMetadata(string Scope);
}
