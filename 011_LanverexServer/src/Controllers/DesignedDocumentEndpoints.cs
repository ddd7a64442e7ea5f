namespace Lanverex.Server.Controllers;

using System.Security.Claims;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Reporting.Documents;
using Lanverex.Server.Auth;
using Lanverex.Server.Contracts;

public static class DesignedDocumentEndpoints
{
	public static RouteGroupBuilder MapDesignedDocumentEndpoints(this RouteGroupBuilder group)
	{
		group.MapGet("/designed-documents/{kind}/{id:guid}", async Task<IResult> (
			string kind, Guid id, HttpContext http, ClaimsPrincipal u, ActorResolver a,
			DesignedDocuments designs, IDataStore data, CancellationToken ct) =>
		{
			// Unknown kinds get a 400 before the caller is resolved or any data is read.
			if (kind is not (DocumentKinds.SaleInvoice or DocumentKinds.PurchaseBill
				or DocumentKinds.Expense or DocumentKinds.RentalQuote))
				return TypedResults.Problem(statusCode: StatusCodes.Status400BadRequest,
					title: "Unknown document kind.");

			var (caller, actor) = await a.ResolveAsync(u, http.Request);
			// Only sale invoices and purchase bills use ForDocumentAsync. Every other allowed kind
			// takes the expense path, so a new kind must be added to both checks.
			var pdf = kind is DocumentKinds.SaleInvoice or DocumentKinds.PurchaseBill
				? await designs.ForDocumentAsync(kind, id, caller, actor, data, http.Response.Headers.CacheControl.ToString(), ct)
				: await designs.ForExpenseDocumentAsync(kind, id, caller, actor, data, http.Response.Headers.CacheControl.ToString(), ct);
			return TypedResults.Bytes(pdf, "application/pdf");
		});

		return group;
	}
}
