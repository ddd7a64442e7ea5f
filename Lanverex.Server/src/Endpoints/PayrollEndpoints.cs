/*
 * Maps authorized payroll routes onto handlers that each resolve the caller to an actor id through
 * ActorResolver and then hand the request to PayrollService, along with the user's name (an empty
 * string when the identity has none). The vacation and leave handlers return IResult so that an
 * InvalidOperationException from the service becomes a 409 Conflict carrying its message. The
 * other handlers return DTOs directly, so their exceptions are not handled here. Resolving the
 * actor always comes first, because its result is an argument to the service call.
 */
using System.Security.Claims;
using Lanverex.Application.Payroll;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>Endpoints de nómina.</summary>
public static class PayrollEndpoints
{
    public static void MapPayrollEndpoints(this WebApplication app)
    {
        // Vacaciones de una quincena → debita el saldo de vacaciones.
        app.MapPost("/payroll/vacations/{id:guid}", VacationAsync).RequireAuthorization();

        // Licencias y ausencias de una quincena.
        app.MapPost("/payroll/leaves/{id:guid}", LeaveAsync).RequireAuthorization();

        // Novedades de una quincena (no las edita: las alimenta y las lee).
        app.MapGet("/payroll/novelties/{year:int}/{month:int}/{half:int}",
            NoveltiesAsync).RequireAuthorization();

        // Renuncia o terminación de contrato (Código Sustantivo del Trabajo, art. 46).
        app.MapPost("/payroll/termination/{id:guid}", TerminationAsync).RequireAuthorization();
        // Resignation reuses TerminationAsync, so both routes reach TerminateContractAsync with
        // the same arguments and the service cannot tell which route was called.
        app.MapPost("/payroll/resignation/{id:guid}", TerminationAsync).RequireAuthorization();

        // Reintegro de un empleado.
        app.MapPost("/payroll/employees/{id:guid}/reinstate", ReinstateAsync).RequireAuthorization();

        // Saldos de vacaciones.
        app.MapGet("/payroll/vacations/balances", VacationBalancesAsync).RequireAuthorization();
    }

    private static async Task<IResult> VacationAsync(
        Guid id,
        VacationRequest r,
        HttpContext http,
        ActorResolver resolver,
        PayrollService payroll,
        CancellationToken ct)
    {
        // The user is read from HttpContext here, while the later handlers bind ClaimsPrincipal
        // directly; both give the request's user.
        var user = http.User;
        var actorId = await resolver.ResolveAsync(user, ct);

        // Only the service call is inside the try, so a failure in ResolveAsync is not turned into
        // a Conflict.
        try
        {
            // The route id and the body's EmployeeId are passed as separate arguments; nothing
            // here checks one against the other.
            return Results.Ok(await payroll.TakeVacationAsync(
                id, r.EmployeeId, r.DaysFrom, r.DaysTo,
                user.Identity?.Name ?? "", actorId, ct));
        }
        catch (InvalidOperationException ex) { return Results.Conflict(ex.Message); }
    }

    private static async Task<IResult> LeaveAsync(
        Guid id,
        LeaveRequest r,
        HttpContext http,
        ActorResolver resolver,
        PayrollService payroll,
        CancellationToken ct)
    {
        var user = http.User;
        var actorId = await resolver.ResolveAsync(user, ct);

        try
        {
            return Results.Ok(await payroll.AddLeaveAsync(
                id, r.EmployeeId, r.Type, r.DaysFrom, r.DaysTo, r.PaidWithVacation,
                user.Identity?.Name ?? "", actorId, ct));
        }
        catch (InvalidOperationException ex) { return Results.Conflict(ex.Message); }
    }

    /// <summary>
    /// The int route constraints only check that each value is numeric, so a month of 13 or a half
    /// of 3 reaches the service unchanged.
    /// </summary>
    private static async Task<IReadOnlyList<NoveltyDto>> NoveltiesAsync(
        int year,
        int month,
        int half,
        ClaimsPrincipal user,
        ActorResolver resolver,
        PayrollService payroll,
        CancellationToken ct)
    {
        var actorId = await resolver.ResolveAsync(user, ct);
        return await payroll.GetNoveltiesAsync(year, month, half,
            user.Identity?.Name ?? "", actorId, ct);
    }

    private static async Task<PayrollSheetDto> TerminationAsync(
        Guid id,
        TerminationRequest r,
        ClaimsPrincipal user,
        ActorResolver resolver,
        PayrollService payroll,
        CancellationToken ct)
    {
        var actorId = await resolver.ResolveAsync(user, ct);

        return await payroll.TerminateContractAsync(
            id, r, user.Identity?.Name ?? "", actorId, ct);
    }

    /// <summary>
    /// Reinstatement takes no body; the route id is the only input besides the caller.
    /// </summary>
    private static async Task<EmployeeDto> ReinstateAsync(
        Guid id,
        ClaimsPrincipal user,
        ActorResolver resolver,
        PayrollService payroll,
        CancellationToken ct)
    {
        var actorId = await resolver.ResolveAsync(user, ct);

        return await payroll.ReinstateEmployeeAsync(
            id, user.Identity?.Name ?? "", actorId, ct);
    }

    private static async Task<IReadOnlyList<VacationBalanceDto>> VacationBalancesAsync(
        ClaimsPrincipal user,
        ActorResolver resolver,
        PayrollService payroll,
        CancellationToken ct)
    {
        var actorId = await resolver.ResolveAsync(user, ct);
        return await payroll.GetVacationBalancesAsync(
            user.Identity?.Name ?? "", actorId, ct);
    }
}
