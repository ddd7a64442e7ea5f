/*
 * Maps a single POST route that passes a fingerprint punch request body unchanged to
 * AttendanceService.PunchAsync and returns its result.
 */
using Lanverex.Application.Auth;
using Lanverex.Contracts;

namespace Lanverex.Server.Auth;

public static class DeviceEndpoints
{
    public static IEndpointRouteBuilder MapDeviceEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/auth/punch", (FingerprintPunchRequest req, AttendanceService svc, CancellationToken ct) =>
            svc.PunchAsync(req, ct));

        return app;
    }
}
