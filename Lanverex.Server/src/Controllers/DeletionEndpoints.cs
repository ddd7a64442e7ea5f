/*
 * Adds two routes to the caller's route group, each passing the kind, the caller's claims and
 * ActorResolver to MasterDeletionService: one lists deleted records of a kind, the other deletes
 * one record.
 */
namespace Lanverex.Server.Controllers;

using System.Security.Claims;
using System.Threading;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Contracts;

public static class DeletionEndpoints
{
	public static RouteGroupBuilder MapDeletionEndpoints(this RouteGroupBuilder group)
	{
		group.MapGet("/deleted/{kind}", async (
			MasterKind kind,
			ClaimsPrincipal u,
			ActorResolver a,
			MasterDeletionService s,
			CancellationToken ct) =>
			await s.ListDeletedAsync(kind, u, a, ct));

		// The id segment must parse as a Guid or this route does not match.
		group.MapPost("/masters/{kind}/{id:guid}/delete", async (
			MasterKind kind,
			Guid id,
			ClaimsPrincipal u,
			ActorResolver a,
			MasterDeletionService s,
			CancellationToken ct) =>
			await s.DeleteAsync(kind, id, u, a, ct));

		return group;
	}
}
