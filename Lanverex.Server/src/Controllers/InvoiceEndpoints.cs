/*
 * Adds one GET route to the given group that returns FiscalService's e-invoice status, passing the
 * optional branchId query value through, or null when it is absent.
 */
namespace Lanverex.Server.Controllers;

using System.Security.Claims;
using Lanverex.Application.Fiscal;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

public static class InvoiceEndpoints
{
	public static RouteGroupBuilder MapInvoiceEndpoints(this RouteGroupBuilder group)
	{
		group.MapGet("/invoices/e-invoice", async (Guid? branchId, FiscalService fiscal, CancellationToken ct)
			=> await fiscal.GetStatusAsync(branchId, ct));

		return group;
	}
}
