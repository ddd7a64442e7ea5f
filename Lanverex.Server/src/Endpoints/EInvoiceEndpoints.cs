/*
 * Registers admin HTTP routes that read, save and probe electronic-invoice settings and list
 * numbering ranges, with each handler delegating straight to FiscalService. The settings and probe
 * handlers first await ActorResolver.RequireRoleAsync with Role.Admin, and only the save uses the
 * actor it returns. Request data, the caller's claims and the cancellation token flow unchanged
 * into the service call.
 */
using System.Security.Claims;
using Lanverex.Application.Fiscal;
using Lanverex.Contracts;
using Lanverex.Domain.Administration;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Admin endpoints for the in-app electronic-invoice form-filling helper:
///   • GET  /api/admin/einvoice/settings          — current provider + parsed URLs
///   • PUT  /api/admin/einvoice/settings          — persist provider + URLs
///   • POST /api/admin/einvoice/test              — handshake probe
///   • GET  /api/admin/einvoice/numbering-ranges  — numbering ranges
/// </summary>
public static class EInvoiceEndpoints
{
    /// <summary>
    /// Paths are relative, so each route sits under whatever prefix the admin group was created
    /// with.
    /// </summary>
    public static void MapEInvoiceEndpoints(this RouteGroupBuilder admin)
    {
        admin.MapGet("/einvoice/settings", async (
            ClaimsPrincipal user,
            ActorResolver actors,
            FiscalService fiscal,
            CancellationToken ct) =>
        {
            await actors.RequireRoleAsync(user, Role.Admin, ct);
            return await fiscal.GetEInvoiceSettingsAsync(ct);
        }).WithName("GetEInvoiceSettings");

        admin.MapPut("/einvoice/settings", async (
            SaveEInvoiceSettingsRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            FiscalService fiscal,
            CancellationToken ct) =>
        {
            // The resolved actor's Id and Name go to the save alongside the request body.
            var actor = await actors.RequireRoleAsync(user, Role.Admin, ct);
            return await fiscal.SaveEInvoiceSettingsAsync(request, actor.Id, actor.Name, ct);
        }).WithName("SaveEInvoiceSettings");

        admin.MapPost("/einvoice/test", async (
            ClaimsPrincipal user,
            ActorResolver actors,
            FiscalService fiscal,
            CancellationToken ct) =>
        {
            await actors.RequireRoleAsync(user, Role.Admin, ct);
            return await fiscal.TestEInvoiceHandshakeAsync(ct);
        }).WithName("TestEInvoiceHandshake");

        // Binds only the service and the token, and returns the service result as is.
        admin.MapGet("/einvoice/numbering-ranges", async (
            FiscalService fiscal,
            CancellationToken ct) =>
        {
            return await fiscal.GetNumberingRangesAsync(ct);
        }).WithName("GetEInvoiceNumberingRanges");
    }
}
