using Lanverex.Application.Payroll;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>Endpoints de empleados y conceptos configurables.</summary>
public static class EmployeeEndpoints
{
    public static void MapEmployeeEndpoints(this WebApplication app)
    {
        // Actualizar los datos personales y el frente de trabajo de un empleado.
        app.MapPost("/employees/{id:guid}", UpdateAsync).RequireAuthorization();
    }

    /// <summary>
    /// There is no catch here, so any exception from UpdateEmployeeAsync, InvalidOperationException
    /// included, propagates instead of becoming 409 as in the vacation and leave handlers.
    /// </summary>
    private static async Task<IResult> UpdateAsync(
        Guid id,
        UpdateEmployeeRequest r,
        HttpContext http,
        ActorResolver resolver,
        PayrollService payroll,
        CancellationToken ct)
    {
        var user = http.User;
        var actorId = await resolver.ResolveAsync(user, ct);

        return Results.Ok(await payroll.UpdateEmployeeAsync(
            id, r, user.Identity?.Name ?? "", actorId, ct));
    }
}
