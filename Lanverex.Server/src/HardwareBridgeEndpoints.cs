/*
 * Bridges retail hardware requests to the server-side ServerHardwareBridge. The devices route
 * reads the configured remote printer and scale ids from SystemConfigs and asks the bridge for the
 * device list. The send route checks scale requests, may answer them without dispatching based on
 * configuration, and otherwise dispatches the payload, turning failures into 400 responses.
 */
using System.ComponentModel.DataAnnotations;
using Lanverex.Application;
using Lanverex.Contracts;
using Lanverex.Hardware;
using Lanverex.Infrastructure.Persistence.Entities;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Server.Auth;

namespace Lanverex.Server;

internal static class HardwareBridgeEndpoints
{
    private const string RoutePattern = "/api/retail/hardware";

    public static void MapHardwareBridgeEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet($"{RoutePattern}/devices", async (ServerHardwareBridge bridge, Lanverex.Infrastructure.Persistence.LanverexDbContext db, CancellationToken ct) =>
        {
            // A missing config row yields an empty string rather than null, so the bridge always
            // receives two non-null ids.
            var printerId = db.SystemConfigs.FirstOrDefault(c => c.Key == "Retail:RemotePrinterDeviceId")?.Value ?? "";
            var scaleId = db.SystemConfigs.FirstOrDefault(c => c.Key == "Retail:RemoteScaleDeviceId")?.Value ?? "";
            
            var devices = await bridge.GetBridgeDevicesAsync(printerId, scaleId, ct);
            return devices;
        }).WithName("RetailHardwareDevices");

        endpoints.MapPost($"{RoutePattern}/send", async (BridgeSendRequest request, ServerHardwareBridge bridge, Lanverex.Infrastructure.Persistence.LanverexDbContext db, ILogger<ServerHardwareBridge> logger, CancellationToken ct) =>
        {
            try
            {
                // Only scale requests get the command whitelist and configuration check below;
                // every other type goes straight to DispatchAsync.
                if (string.Equals(request.Type, "scale", StringComparison.OrdinalIgnoreCase))
                {
                    var supportedRawCommands = new[] { "PESO", "READ", "WEIGHT", "POLL" };
                    // The payload is trimmed and compared case-insensitively, so " peso " passes
                    // while "TARE" is rejected with 400 before any dispatch.
                    if (!supportedRawCommands.Contains(request.Payload.Trim(), StringComparer.OrdinalIgnoreCase))
                    {
                        return Results.BadRequest(new { error = "Only weight polling commands (PESO, READ, WEIGHT, POLL) are supported for remote scale bridge requests." });
                    }

                    var remoteDeviceId = db.SystemConfigs.FirstOrDefault(c => c.Key == "Retail:RemoteScaleDeviceId")?.Value?.Trim();
                    // An unset id or one ending in _AC in any case returns 200 with AcceptedNow(0)
                    // and skips DispatchAsync; any other id falls through to dispatch and
                    // AcceptedNow(1).
                    if (string.IsNullOrWhiteSpace(remoteDeviceId) || remoteDeviceId.EndsWith("_AC", StringComparison.OrdinalIgnoreCase))
                    {
                        logger.LogInformation("Remote scale requested but mapped to a dummy sink or empty.");
                        return Results.Ok(DispatchResult.AcceptedNow(0));
                    }
                }

                await bridge.DispatchAsync(request.Type, request.Payload, request.DeviceAuthorId, request.LabelCopies, ct);
                logger.LogInformation("Dispatched print job from remote terminal {Origin} for type {Type}.", request.OriginProcessId, request.Type);
                return Results.Ok(DispatchResult.AcceptedNow(1));
            }
            catch (Domain.DomainRuleException ex)
            {
                // Domain rule rejections return 400 with just their message; this catch must stay
                // ahead of the general one below.
                logger.LogInformation("Server dispatch domain rule rejected job: {Message}", ex.Message);
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                // Any other failure is logged as a warning with the exception and also returned as
                // 400, its message embedded in a Spanish error text.
                logger.LogWarning(ex, "Server-hosted hardware dispatch failed for type {Type}.", request.Type);
                return Results.BadRequest(new { error = $"Error al dispatchar trabajo de impresión: {ex.Message}" });
            }
        }).WithName("RetailHardwareSend").WithMetadata(new Microsoft.AspNetCore.Http.HttpMethodMetadata(new[] { "POST" }));
    }
}
