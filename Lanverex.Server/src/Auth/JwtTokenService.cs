/*
 * Issues HMAC-SHA256 signed JWTs whose claims hold only the user id, display name and a fresh
 * token id, plus an optional terminal name, terminal id and remote marker. The lifetime is
 * SessionHours from the options, counted from the injected clock. The claim names are public
 * constants so ActorResolver reads back the same claims. IsRemoteSession treats only an rmt value
 * of exactly "1" as remote. SigningKey is static and takes the secrets directly, so the key can be
 * built without an instance.
 */
using System.Security.Claims;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Users;
using Lanverex.Infrastructure.Security;

namespace Lanverex.Server.Auth;

/// <summary>
/// Issues JWT sessions. The token carries only identity — nothing authoritative such as
/// permissions — because those are re-read from the user at every authorized request.
/// </summary>
public sealed class JwtTokenService : ITokenService
{
    public const string Issuer = "lanverex-server";
    public const string Audience = "lanverex-clients";
    public const string TerminalClaim = "term";
    public const string TerminalIdClaim = "tid";
    public const string RemoteClaim = "rmt";

    private readonly ServerSecrets secrets;
    private readonly IClock clock;
    private readonly IOptions<SecurityOptions> options;

    public JwtTokenService(ServerSecrets secrets, IClock clock, IOptions<SecurityOptions> options)
    {
        this.secrets = secrets;
        this.clock = clock;
        this.options = options;
    }

    /// <summary>
    /// Marks a session as having come in through the remote door.
    /// </summary>
    public static bool IsRemoteSession(ClaimsPrincipal principal) =>
        principal.FindFirst(RemoteClaim)?.Value == "1";

    public static SymmetricSecurityKey SigningKey(ServerSecrets secrets) =>
        new(secrets.JwtSigningKey);

    public (string Token, DateTime ExpiresAt) Issue(User user, Role role, string? terminal, Guid? terminalId = null, bool remote = false)
    {
        var now = clock.UtcNow;
        // Example: with SessionHours 8 and now at 10:00 UTC, expires is 18:00 UTC, and that value
        // is also returned to the caller.
        var expires = now.AddHours(options.Value.SessionHours);
        // The jti claim is a new GUID in "N" form (32 hex digits, no hyphens), so two tokens for
        // the same user issued at the same instant still differ.
        var claims = new Dictionary<string, object?>
        {
            ["sub"] = user.Id.ToString(),
            ["name"] = user.DisplayName,
            ["jti"] = Guid.NewGuid().ToString("N"),
        };
        // A blank or whitespace-only terminal name is left out. The rmt claim is written only when
        // remote is true, so a missing rmt claim reads as local.
        if (!string.IsNullOrWhiteSpace(terminal))
        {
            claims[TerminalClaim] = terminal;
        }

        if (terminalId is { } identifier)
        {
            claims[TerminalIdClaim] = identifier.ToString();
        }

        if (remote)
        {
            claims[RemoteClaim] = "1";
        }

        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = Issuer,
            Audience = Audience,
            IssuedAt = now,
            NotBefore = now,
            Expires = expires,
            Claims = claims,
            SigningCredentials = new SigningCredentials(SigningKey(secrets), SecurityAlgorithms.HmacSha256),
        };

        // IssuedAt and NotBefore both equal now, so the token is valid as soon as it is returned.
        var token = new JsonWebTokenHandler().CreateToken(descriptor);
        return (token, expires);
    }
}
