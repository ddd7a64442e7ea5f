using Lanverex.Application;

namespace Lanverex.Server.Licensing;

/// <summary>
/// Filtro de endpoint que bloquea la operación cuando la licencia vigente no permite vender.
/// </summary>
public sealed class RequireSellingLicenseFilter(LicenseService licenses) : IEndpointFilter
{
    public ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        // The licence is evaluated on every request, so a change applies without a restart.
        var evaluation = licenses.Evaluate();
        if (!evaluation.CanSell)
        {
            // Throwing skips next, so the endpoint never runs.
            throw AppException.Forbidden("license.cannot_sell", evaluation.Message);
        }

        return next(context);
    }
}
