/*
 * Maps authenticated HTTP endpoints for opening point-of-sale register sessions, previewing the
 * next document number, fetching a sale's print document and closing cash sessions. Each handler
 * turns the caller's ClaimsPrincipal into an actor through ActorResolver and passes it to the
 * matching service. Only the open-session endpoint converts a service result into typed HTTP
 * responses, while the others return the service's DTO directly.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class RetailEndpoints
{
    public static IEndpointRouteBuilder MapRetailEndpoints(this IEndpointRouteBuilder api)
    {
        // ---- Sesión POS ----
        var pos = api.MapGroup("/pos").RequireAuthorization();

        // The :guid constraint keeps non-GUID ids from matching this route at all.
        pos.MapPost("/registers/{id:guid}/open", static async Task<Results<Ok<SessionDto>, NotFound<ProblemDetails>, Conflict<ProblemDetails>>>(
            Guid id, OpenSessionRequest req, ClaimsPrincipal u, ActorResolver ar, PosService svc, CancellationToken ct) =>
        {
            var r = await svc.OpenSessionAsync(id, req, ar.From(u), ct);
            // ToHttp receives the success mapping, so a successful session is converted with ToDto
            // and returned as 200.
            return r.ToHttp(s => TypedResults.Ok(s.ToDto()));
        });

        // electronic y asInvoice son opcionales.
        pos.MapGet("/registers/{registerId:guid}/next-number", static async Task<NextNumberDto> (
            Guid registerId, bool? electronic, bool? asInvoice, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
            await s.PreviewNextNumberAsync(registerId, electronic, asInvoice, a.From(u), ct));

        // ---- Venta ----
        var sales = api.MapGroup("/sales").RequireAuthorization();

        sales.MapGet("/{id:guid}/print-document", static async Task<PrintDocumentDto> (
            Guid id, ClaimsPrincipal u, ActorResolver a, PrintService s, CancellationToken ct) =>
            await s.GetDocumentAsync(id, a.From(u), ct));

        // ---- Efectivo ----
        var cash = api.MapGroup("/cash-sessions").RequireAuthorization();

        cash.MapPost("/{id:guid}/close", static async Task<CashReportDto> (
            Guid id, CloseSessionRequest r, ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
            await s.CloseAsync(id, r, a.From(u), ct));

        // Returning the builder lets callers chain further mappings.
        return api;
    }
}
