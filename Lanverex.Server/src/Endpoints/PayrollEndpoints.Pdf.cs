using Microsoft.AspNetCore.Authorization;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Application.Payroll;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints de Nómina Electrónica DIAN (Resolución 013676/2021).
/// </summary>
public static class PayrollEndpoints
{
    public static RouteGroupBuilder MapPayroll(this RouteGroupBuilder group)
    {
        // Emitir PDF de nómina individual: el empleado descarga el suyo
        group.MapGet("/{id:guid}/pdf",
            async (Guid id, System.Security.Claims.ClaimsPrincipal user, ActorResolver actor, PayrollElectronicService svc, CancellationToken ct) =>
            {
                // Only callers resolved to an employee may download; a caller with no employee id,
                // such as the owner, gets 403.
                var employeeId = await actor.GetEmployeeIdAsync();
                if (employeeId == null)
                    return Results.Forbid();
                // The slip id goes with the caller's own employee id, and a null result becomes
                // 404.
                var pdf = await svc.GeneratePayrollPdfAsync(id, employeeId.Value, ct);
                return pdf != null ? Results.File(pdf, "application/pdf") : Results.NotFound();
            });
        return group;
    }
}
