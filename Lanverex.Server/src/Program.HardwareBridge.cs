/*
 * Registers an authenticated POST endpoint that forwards a request to a terminal's hardware
 * bridge. The endpoint first checks that the terminal exists, is active, is online, belongs to the
 * caller's organization and, if a branch is given, to that branch. Scale kinds make a single read
 * with a short timeout. Every other kind is resolved to a bridge method and sent with up to three
 * attempts. Results come back as JSON, with status codes for timeouts and failures.
 */
using Microsoft.AspNetCore.Mvc;

namespace Lanverex.Server;

public static partial class Program
{
    private static void MapHardwareBridgeEndpoints(WebApplication app)
    {
        app.MapPost("/api/v2/hardware/bridge/send", async (
            [FromBody] global::Lanverex.Contracts.BridgeSendRequest r,
            global::Lanverex.Hardware.ServerHardwareBridge bridge,
            global::Lanverex.Infrastructure.Persistence.LanverexDbContext db,
            Microsoft.Extensions.Logging.ILogger<global::Lanverex.Hardware.ServerHardwareBridge> logger,
            System.Security.Claims.ClaimsPrincipal user,
            global::Lanverex.Server.Auth.ActorResolver actors,
            CancellationToken ct) =>
        {
            // The organization comes from the authenticated actor, never from the request body.
            var actor = await actors.ResolveAsync(user, ct);
            var terminal = await db.Terminals.FirstOrDefaultAsync(x => x.UniqueId == r.TerminalId, ct);
            // An inactive terminal returns the same 404 as one that does not exist.
            if (terminal is null || !terminal.IsActive)
                return Results.NotFound(new { message = "Terminal no encontrado." });
            if (!string.Equals(terminal.Status, "Online", StringComparison.OrdinalIgnoreCase))
                return Results.Conflict(new { message = $"Terminal {terminal.Code} OFFLINE." });
            // The terminal stores its organization as a string, so the actor's id is compared
            // through ToString, ignoring case.
            if (!string.Equals(terminal.OrganizationId, actor.OrganizationId.ToString(), StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest(new { message = "Terminal no pertenece a su organización." });
            // The branch check runs only when the request supplies a BranchId.
            if (!string.IsNullOrWhiteSpace(r.BranchId)
                && !string.Equals(terminal.BranchId, r.BranchId, StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest(new { message = "Terminal no pertenece a la sucursal dada." });

            if (r.Kind == global::Lanverex.Contracts.BridgeKinds.Scale)
            {
                // The 3-second limit is linked with the request token, so a timeout or a client
                // abort stops the read, whichever comes first.
                using var t1 = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(3));
                using var l1 = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct, t1.Token);
                var w1 = await bridge.GetScaleWeightAsync(
                    r.TerminalId, r.TenantKey, r.BranchId, r.CorrelationId, r.Provider, l1.Token);
                // A null weight is reported as 504, the same as a terminal that did not answer.
                if (w1 is null)
                    return Results.Json(new { ok = false, message = "Terminal no respondió." }, statusCode: 504);
                return Results.Json(new { ok = true, grossWeight = w1.GrossWeight, unit = w1.UnitRaw ?? "" });
            }
            if (r.Kind == global::Lanverex.Contracts.BridgeKinds.ScaleRaw)
            {
                // A raw read gets 4 seconds. The parse error is passed back to the caller and does
                // not fail the request.
                using var t = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(4));
                using var l = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct, t.Token);
                var raw = await bridge.GetScaleRawWeightAsync(
                    r.TerminalId, r.TenantKey, r.BranchId, r.CorrelationId, r.Provider, l.Token);
                if (raw is null)
                    return Results.Json(new { ok = false, message = "Terminal no respondió." }, statusCode: 504);
                return Results.Json(new
                {
                    ok = true,
                    raw = raw.Raw,
                    grossWeight = raw.GrossWeight,
                    unit = raw.UnitRaw ?? "",
                    parseError = raw.ParseError,
                });
            }
            // Any kind other than the two scale kinds must map to a bridge method, optionally
            // through MethodOverride. Otherwise the request gets a 400 with the resolver's
            // message.
            if (!global::Lanverex.Contracts.BridgeMethods.TryFor(r.Kind, r.MethodOverride, out var method, out var error))
                return Results.BadRequest(new { message = error });
            const int maxPrinterRetries = 2;
            // If the caller gives no CorrelationId, a GUID in "N" format (32 hex digits) is used
            // as the base id.
            var baseId = r.CorrelationId ?? System.Guid.NewGuid().ToString("N");
            var printed = false;
            var retryCount = 0;
            string? lastError = null;
            System.Text.Json.Nodes.JsonNode result = new System.Text.Json.Nodes.JsonObject();
            // The loop runs attempts 0 to 2, so there are at most three sends.
            for (var attempt = 0; attempt <= maxPrinterRetries; attempt++)
            {
                // Each retry gets its own suffixed id. For a base id "abc", the sends use "abc",
                // "abc-r1" and "abc-r2".
                var corrId = attempt == 0 ? baseId : $"{baseId}-r{attempt}";
                // Each attempt has its own 10-second limit, linked with the request token.
                using var cts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(10));
                using var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct, cts.Token);
                try
                {
                    var envelope = await bridge.SendAsync(
                        r.TerminalId, r.TenantKey, r.BranchId, method, corrId, r.Params, r.Provider, linked.Token);
                    // If the envelope has no metadata, the response carries an empty JSON object.
                    if (envelope.Metadata is not null)
                        result = envelope.Metadata;
                    printed = true;
                    // retryCount holds the zero-based index of the successful attempt, so success
                    // on the first try reports 0.
                    retryCount = attempt;
                    break;
                }
                catch (OperationCanceledException) when (linked.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    // This catch only takes a per-attempt timeout. If the client aborts, the
                    // exception propagates instead. No delay is added before the next attempt.
                    lastError = "El terminal no respondió a tiempo.";
                    retryCount = attempt;
                }
                catch (InvalidOperationException ex)
                {
                    lastError = ex.Message;
                    retryCount = attempt;
                    logger.LogWarning("[bridge-send] intento {N} falló: {Msg}", attempt, ex.Message);
                    // The back-off grows by 200 ms per attempt (200, 400, 600 ms) and is cut short
                    // if the request is cancelled.
                    await Task.Delay(200 * (attempt + 1), ct).ConfigureAwait(false);
                }
            }
            logger.LogInformation(
                "[bridge-send] term={T} method={M} ok={Ok} retries={R}",
                r.TerminalId, method, printed, retryCount);
            // After all attempts fail, the response is a 409 with the last error text, or a
            // default message if none was recorded.
            if (!printed)
                return Results.Conflict(new { ok = false, message = lastError ?? "No se pudo imprimir." });
            return Results.Json(new { ok = true, retryCount, metadata = result });
        })
        .WithName("HardwareBridgeSend")
        .WithSummary("Envía una llamada al bridge del terminal (multi-driver)")
        .Produces(StatusCodes.Status200OK)
        .Produces(StatusCodes.Status400BadRequest)
        .Produces(StatusCodes.Status404NotFound)
        .Produces(StatusCodes.Status409Conflict)
        .Produces(StatusCodes.Status504GatewayTimeout)
        .RequireAuthorization();
    }
}
