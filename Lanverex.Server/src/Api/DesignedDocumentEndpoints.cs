namespace Lanverex.Server.Api;

using System.Security.Claims;
using Lanverex.Application.Reporting.Documents;
using Lanverex.Application.Retail;
using Lanverex.Server.Auth;

public static class DesignedDocumentEndpoints
{
	public static IEndpointRouteBuilder MapDesignedDocumentApi(this IEndpointRouteBuilder app)
	{
		app.MapGet("api/v1/documents/{kind}/{id:guid}/pdf", async Task<IResult> (
			string kind, Guid id, ClaimsPrincipal u, ActorResolver a, SiteScope sites,
			DesignedDocuments designs, CancellationToken ct) =>
		{
			var actor = await a.ResolveAsync(u, ct);
			// A user bound to one branch gets that branch's design; anyone else the general one.
			var site = (await sites.ForAsync(actor, ct)).Branches is [var only] ? only : (Guid?)null;
			var pdf = await designs.TryPdfAsync(kind, id, site, ct);
			// No design assigned (or none could be drawn): 204, and the caller prints the classic layout.
			return pdf is null ? TypedResults.NoContent() : TypedResults.Bytes(pdf, "application/pdf");
		}).RequireAuthorization().RequirePermission(Access.Print);

		return app;
	}
}
