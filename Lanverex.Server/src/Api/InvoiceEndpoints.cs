/*
 * Maps the e-invoice settings, numbering-range and provider-resolution routes onto a
 * caller-supplied route group, and each handler hands its work to FiscalService. Every handler
 * except the numbering-range list first awaits ActorResolver.ResolveAsync on the current user and
 * discards the result before any fiscal call.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Fiscal;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using System.Security.Claims;

namespace Lanverex.Server.Api;

/// <summary>Endpoints de configuración y diagnóstico de facturación electrónica.</summary>
public static class InvoiceEndpoints
{
    /// <summary>
    /// Returns the same group it was given, so further mappings can be chained onto it.
    /// </summary>
    public static RouteGroupBuilder MapInvoiceEndpoints(this RouteGroupBuilder group)
    {
        // E-Invoice Configuration
        group.MapGet("/einvoice-settings", async (
            ClaimsPrincipal user,
            ActorResolver resolver,
            FiscalService fiscal,
            CancellationToken ct) =>
        {
            // The resolved actor is never used, so this call only has to finish before the
            // settings are read.
            await resolver.ResolveAsync(user, ct);
            return await fiscal.GetEInvoiceSettingsAsync(ct);
        }).WithName("GetEInvoiceSettings");

        group.MapPut("/einvoice-settings", async (
            [FromBody] SaveEInvoiceSettingsRequest body,
            ClaimsPrincipal user,
            ActorResolver resolver,
            FiscalService fiscal,
            CancellationToken ct) =>
        {
            await resolver.ResolveAsync(user, ct);
            // The body is bound from the request JSON and passed on unchanged for FiscalService to
            // save.
            return await fiscal.SaveEInvoiceSettingsAsync(body, ct);
        }).WithName("SaveEInvoiceSettings");

        group.MapPost("/einvoice-settings/test", async (
            ClaimsPrincipal user,
            ActorResolver resolver,
            FiscalService fiscal,
            CancellationToken ct) =>
        {
            await resolver.ResolveAsync(user, ct);
            return await fiscal.TestEInvoiceConnectionAsync(ct);
        }).WithName("TestEInvoiceConnection");

        // Numbering Ranges
        group.MapGet("/numbering-ranges", async (
            FiscalService fiscal,
            CancellationToken ct) => await fiscal.ListNumberingRangesAsync(ct));

        // The id comes from the route segment; a segment that does not parse as a Guid fails
        // binding and never reaches the handler.
        group.MapPut("/numbering-ranges/{id}", async (
            Guid id,
            SaveNumberingRangeRequest req,
            ClaimsPrincipal user,
            ActorResolver resolver,
            FiscalService fiscal,
            CancellationToken ct) =>
        {
            await resolver.ResolveAsync(user, ct);
            return await fiscal.SaveNumberingRangeAsync(id, req, ct);
        });
        // DIAN Provider Resolutions
        group.MapGet("/provider-resolutions", async Task<IReadOnlyList<ProviderResolutionDto>> (
            ClaimsPrincipal user,
            ActorResolver resolver,
            FiscalService fiscal,
            CancellationToken ct) =>
        {
            await resolver.ResolveAsync(user, ct);
            var ranges = await fiscal.ListNumberingRangesAsync(ct);
            // Only ranges flagged IsPhysicalDian are kept, so five ranges with two flagged give
            // two DTOs. A null ProviderId becomes "Lanverex", and the last field is always false.
            return ranges.Where(r => r.IsPhysicalDian).Select(r => new ProviderResolutionDto(
                r.Id,
                r.ProviderId ?? "Lanverex",
                r.IsPhysicalDian,
                false
            )).ToList();
        });

        // Returning the group lets the caller keep configuring it.
        return group;
    }
}
