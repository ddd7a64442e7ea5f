/*
 * Retail endpoint helpers that resolve the caller's principal into an Actor and check it against a
 * list of accepted names.
 */
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Lanverex.Application;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

public static partial class RetailEndpoints
{
    internal static Task<Actor> ResolveActorAsync(ClaimsPrincipal user, ActorResolver actors, CancellationToken ct)
        => actors.ResolveAsync(user, ct);

    internal static void RequireAny(Actor actor, params string[] anyOf)
    {
        // When no name matches, only the first name is passed to Require; an empty list makes
        // anyOf[0] throw IndexOutOfRangeException.
        if (!anyOf.Any(actor.Has)) actor.Require(anyOf[0]);
    }
}
