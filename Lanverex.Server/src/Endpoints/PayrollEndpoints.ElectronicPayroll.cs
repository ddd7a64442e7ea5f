/*
 * Registers the electronic payroll HTTP routes under /v1/payroll: emit one document, email its
 * security code, list or emit a whole month, and issue credit or debit adjustments. Every handler
 * takes the same path: it reads the tenant id from the caller's claims, resolves the acting user
 * through ActorResolver, and then hands tenant, target and actor to PayrollElectronicService with
 * the request's cancellation token. Handlers share no state, and the service DTOs go back
 * unchanged.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Payroll;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints HTTP de nómina electrónica.
/// </summary>
public static class PayrollEndpoints
{
    /// <summary>
    /// Extension method on the route builder; it returns the same builder so startup code can chain
    /// further mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapPayrollEndpoints(this IEndpointRouteBuilder endpoints)
    {
        _ = endpoints.MapPost("/v1/payroll/{id:guid}/electronic",
            async (Guid id, ClaimsPrincipal u, ActorResolver a,
                   PayrollElectronicService s, CancellationToken ct) =>
        {
            // The tenant check runs before any service call, so the service never executes without
            // a tenant scope; a missing claim throws instead of falling back to a default tenant.
            var tenantId = u.GetTenantId() ?? throw new UnauthorizedAccessException("Missing tenant claim");
            var actorId = a.Resolve();
            var dto = await s.BuildAndSignAsync(tenantId, id, actorId, ct);
            // The DTO returned directly is serialized as the JSON body of a 200 response, the same
            // outcome as the Results.Ok wrapper used by other handlers.
            return dto;
        })
        .WithTags(EndpointTags.Payroll)
        .WithName("EmitPayrollElectronic")
        .WithSummary("Genera y firma el XML UBL 2.1 de nómina (NIE) de un devengado.")
        .Produces<PayrollElectronicDocDto>();

        _ = endpoints.MapPost("/v1/payroll/{id:guid}/send-security-code",
            async ([FromRoute] Guid id, [FromBody] PayrollSendSecurityCodeRequest? r,
                   ClaimsPrincipal user, ActorResolver actors,
                   PayrollElectronicService svc, CancellationToken ct) =>
        {
            var tenantId = user.GetTenantId() ?? throw new UnauthorizedAccessException("Missing tenant claim");
            var actorId = actors.Resolve();
            // A missing body becomes a default request, and `with` produces a copy whose
            // ActorUserId comes from the resolver, replacing any value the client sent.
            var dto = await svc.SendSecurityCodeAsync(tenantId, id,
                (r ?? new PayrollSendSecurityCodeRequest()) with { ActorUserId = actorId }, ct);
            return Results.Ok(dto);
        })
        .WithTags(EndpointTags.Payroll)
        .WithName("SendPayrollSecurityCode")
        .WithSummary("Envía por correo el código de seguridad y enlace de validación DIAN de nómina.")
        .Produces<PayrollElectronicDocDto>();

        // The route constraints only guarantee integers; year and month are not range-checked
        // here, so values such as month 13 reach the service as given.
        _ = endpoints.MapGet("/v1/payroll/{year:int}/{month:int}/electronic",
            async (int year, int month, ClaimsPrincipal u,
                   ActorResolver a, PayrollElectronicService s, CancellationToken ct) =>
        {
            var tenantId = u.GetTenantId() ?? throw new UnauthorizedAccessException("Missing tenant claim");
            var actorId = a.Resolve();
            var list = await s.ListForMonthAsync(tenantId, year, month, actorId, ct);
            return list;
        })
        .WithTags(EndpointTags.Payroll)
        .WithName("ListPayrollElectronicMonth")
        .WithSummary("Lista los documentos electrónicos de nómina de un mes.")
        .Produces<IReadOnlyList<PayrollElectronicDocDto>>();

        // Same month scope as the GET listing, but year and month come from the JSON body rather
        // than the route.
        _ = endpoints.MapPost("/v1/payroll/electronic/month",
            async (PayrollMonthRequest r, ClaimsPrincipal u,
                   ActorResolver a, PayrollElectronicService s, CancellationToken ct) =>
        {
            var tenantId = u.GetTenantId() ?? throw new UnauthorizedAccessException("Missing tenant claim");
            var actorId = a.Resolve();
            var list = await s.BuildMonthAsync(tenantId, r.Year, r.Month, actorId, ct);
            return list;
        })
        .WithTags(EndpointTags.Payroll)
        .WithName("EmitPayrollElectronicMonth")
        .WithSummary("Genera y firma los documentos electrónicos de nómina de un mes.")
        .Produces<IReadOnlyList<PayrollElectronicDocDto>>();

        _ = endpoints.MapPost("/v1/payroll/electronic/{id:guid}/credit-note",
            async (Guid id, PayrollAdjustRequest r, ClaimsPrincipal u,
                   ActorResolver a, PayrollElectronicService s, CancellationToken ct) =>
        {
            var tenantId = u.GetTenantId() ?? throw new UnauthorizedAccessException("Missing tenant claim");
            var actorId = a.Resolve();
            // The second argument is "r" followed by the id in N format (32 hex digits, no
            // hyphens), for example "r" plus 0f8fad5bd9cb469fa16570867728950e. The false flag
            // separates this credit route from the debit route.
            var dto = await s.BuildAdjustAsync(tenantId, id, $"r{id:N}", false, "NominaIndividual de Ajuste",
                r.PayrollCode, r.Reason, r.Items, actorId, ct);
            return dto;
        })
        .WithTags(EndpointTags.Payroll)
        .WithName("CreatePayrollCreditNote")
        .WithSummary("Emite una nómina de ajuste (créditos) sobre un documento emitido (soporte crédito adiciones al pago).")
        .Produces<PayrollElectronicDocDto>();

        _ = endpoints.MapPost("/v1/payroll/electronic/{id:guid}/debit-note",
            async ([FromRoute] Guid id, [FromBody] PayrollAdjustRequest r, ClaimsPrincipal user,
                   ActorResolver actors, PayrollElectronicService svc, CancellationToken ct) =>
        {
            var tenantId = user.GetTenantId() ?? throw new UnauthorizedAccessException("Missing tenant claim");
            var actorId = actors.Resolve();
            // Identical to the credit-note call except for the "d" prefix and the true flag, so
            // both adjustments share one service path.
            var dto = await svc.BuildAdjustAsync(tenantId, id, $"d{id:N}", true, "NominaIndividual de Ajuste",
                r.PayrollCode, r.Reason, r.Items, actorId, ct);
            return Results.Ok(dto);
        })
        .WithTags(EndpointTags.Payroll)
        .WithName("CreatePayrollDebitNote")
        .WithSummary("Emite una nómina de ajuste (débitos) sobre un documento emitido (soporte crédito reducciones del pago).")
        .Produces<PayrollElectronicDocDto>();

        // Returning the builder keeps the extension chainable.
        return endpoints;
    }
}
