/*
 * Maps the cash HTTP API: register movements and balances, cash sessions, configurable concepts,
 * register-to-register messages, card-payment deletions (borrados) and desktop machine heartbeats,
 * all delegating to CashService. Most write handlers follow one pattern: resolve the caller
 * through ActorResolver, return 401 when no actor is found, pass the actor's UserId to the
 * service, and turn InvalidOperationException into 409 with the exception message. A few handlers
 * throw UnauthorizedAccessException instead of returning 401, and some return the service result
 * directly without catching. Balance routes share the private BalanceAsync, which sums movements
 * per currency in memory.
 */
using System.Security.Claims;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Foundation;
using Lanverex.Server.Foundation.Authorization;

namespace Lanverex.Server.Retail;

/// <summary>
/// Extension holder only; all routes are registered by calling MapCash once on the app's endpoint
/// builder at startup.
/// </summary>
public static class CashEndpoints
{
    /// <summary>
    /// Cajas + conceptos configurables. Lectura cualquier vendedora (el cobro usa los conceptos); escritura only admin de la empresa + heartbeat.
    /// </summary>
    public static void MapCash(this IEndpointRouteBuilder app)
    {
        // Every route under /api/cash inherits this authenticated-user requirement; routes mapped
        // directly on app further down add their own RequireAuthorization because they sit outside
        // this group.
        var g = app.MapGroup("/api/cash").RequireAuthorization();

        // ---------------- CASH SESSIONS ----------------

        g.MapGet("/sessions", async (
                DateOnly?          from,
                DateOnly?          to,
                Guid?              registerId,
                bool?              open,
                bool?              onlyDifferences,
                string?            user,
                int?               take,
                Guid?              branchId,
                ClaimsPrincipal    u,
                ActorResolver      a,
                CashService        s,
                CancellationToken  ct) =>
            {
                // A caller who authenticates but cannot be resolved to an actor raises
                // UnauthorizedAccessException here, not a 401 result; how that becomes a response
                // is up to the exception handling pipeline.
                var actor = await a.ResolveAsync(u, ct) ?? throw new UnauthorizedAccessException();

                // branchId override is reserved for AdminOnly callers; a non-admin asking for
                // another branch falls back to their own branchId.
                var effectiveBranch = branchId.HasValue && actor.IsAdminOnly
                    ? branchId.Value
                    : actor.BranchId;

                // When take is omitted the list is capped at 200 rows. The admin flag is passed
                // along with the branch so the service can widen what it shows; for example, a
                // non-admin sending branchId=X still gets actor.BranchId.
                return await s.ListSessionsForActorAsync(
                    actor.UserId, effectiveBranch, actor.IsAdminOnly,
                    from, to, registerId, open, onlyDifferences, user, take ?? 200, ct);
            });

        // ---------------- CONCEPTOS ----------------
        var req = g.MapGroup("").RequireAuthorization(p => p.RequireAssertion(c =>
            c.User.HasClaim("role", RoleDto.Owner.ToString())
         || c.User.HasClaim("role", RoleDto.SuperAdmin.ToString())));

        // Reading concepts stays on the plain group g, so any authenticated user can list them;
        // only the writes below go through the role-restricted req group.
        g.MapGet("/concepts", async (CashService s, CancellationToken ct) => Results.Ok(await s.GetConceptsAsync(ct)));

        // Mapped on app with its own path, so it needs its own RequireAuthorization; the {id:guid}
        // constraint makes a non-GUID id fail to match this route instead of reaching the handler.
        app.MapGet("/api/registers/{id:guid}/concepts", async (Guid id, CashService s, CancellationToken ct) =>
            Results.Ok(await s.GetConceptsForRegisterAsync(id, ct)))
            .RequireAuthorization();

        // Goes through req, which requires a "role" claim equal to RoleDto.Owner or
        // RoleDto.SuperAdmin as text, so the claim values must spell the enum member names
        // exactly.
        req.MapPost("/concepts", async (
            [FromBody] SaveCashConceptRequest dto,
            [Realm(ActorRealm.Any)] ClaimsPrincipal user,
            ActorResolver actors,
            CashService s,
            CancellationToken ct) =>
        {
            // Unlike the update handler below, a missing actor here returns a 401 result instead
            // of throwing.
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();

            try
            {
                // A rule violation in the service surfaces as 409 Conflict with { message }; any
                // other exception type is not caught here.
                return Results.Ok(await s.CreateConceptAsync(dto, actor.UserId, ct));
            }
            catch (InvalidOperationException ex) { return Results.Conflict(new { message = ex.Message }); }
        });

        // The request body is bound without [FromBody]; minimal APIs infer a complex type as the
        // body. The service's return value is sent back as is, so it decides the status code.
        req.MapPut("/concepts/{id:guid}", async (
            Guid id,
            SaveCashConceptRequest r,
            ClaimsPrincipal u,
            ActorResolver a,
            CashService s,
            CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct) ?? throw new UnauthorizedAccessException();
            // The resolved actor's UserId, not anything in the request, is recorded as the editor.
            return await s.UpdateConceptAsync(id, r, actor.UserId, ct);
        });

        req.MapDelete("/concepts/{id:guid}", async (
            Guid id,
            CashService s,
            CancellationToken ct) =>
        {
            // The service reports absence with false instead of an exception, which maps to 404;
            // true gives 204 with no body.
            var ok = await s.DeleteConceptAsync(id, ct);
            return ok ? Results.NoContent() : Results.NotFound();
        });

        // Approval takes no actor, so the approver's identity is not passed to the service from
        // this handler.
        req.MapPost("/concepts/{id:guid}/approve", async (
            Guid id,
            [FromBody] ApproveConceptRequest dto,
            CashService s,
            CancellationToken ct) =>
        {
            try
            {
                // An unknown concept id arrives as KeyNotFoundException and becomes 404; other
                // exceptions propagate.
                return Results.Ok(await s.ApproveConceptAsync(id, dto, ct));
            }
            catch (KeyNotFoundException) { return Results.NotFound(); }
        });

        // ---------------- CAJAS ----------------

        g.MapGet("/movements/balance", async ([FromQuery] Guid? registerId, CashService s, CancellationToken ct)
            => await BalanceAsync(registerId, true, s, ct));

        // Same service call as the per-register route below, but the register comes from the query
        // string and may be null; all filters are optional and passed through unchanged.
        g.MapGet("/movements", async (
                [FromQuery] Guid? registerId,
                [FromQuery] DateOnly? from,
                [FromQuery] DateOnly? to,
                [FromQuery] bool? voidedOnly,
                CashService s,
                CancellationToken ct) =>
            Results.Ok(await s.GetMovementsAsync(registerId, from, to, voidedOnly, ct)));

        // Takes the register from the route instead of the query; otherwise identical to
        // /movements.
        g.MapGet("/registers/{id:guid}/movements", async (
                Guid id,
                [FromQuery] DateOnly? from,
                [FromQuery] DateOnly? to,
                [FromQuery] bool? voidedOnly,
                CashService s,
                CancellationToken ct) =>
            Results.Ok(await s.GetMovementsAsync(id, from, to, voidedOnly, ct)));

        // Both balance routes pass onlyActive = true, so balances only cover movements whose
        // OperationDate is today's UTC date.
        g.MapGet("/registers/{id:guid}/balance", async (Guid id, CashService s, CancellationToken ct)
            => await BalanceAsync(id, true, s, ct));

        // Returns the status object as given; a missing register is handled by whatever the
        // service returns.
        g.MapGet("/registers/{id:guid}/status", async (Guid id, CashService s, CancellationToken ct)
            => Results.Ok(await s.GetRegisterStatusAsync(id, ct)));

        // Unlike /sessions, there is no branch override: the caller's own BranchId and admin flag
        // are always used.
        g.MapGet("/registers/status", async (ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct) ?? throw new UnauthorizedAccessException();
            return await s.GetVisibleRegisterStatusesAsync(actor.UserId, actor.BranchId, actor.IsAdminOnly, ct);
        });

        // The property pattern { } matches any non-null movement; null maps to 404.
        g.MapGet("/movements/{id:guid}", async (Guid id, CashService s, CancellationToken ct)
            => await s.GetMovementAsync(id, ct) is { } mov ? Results.Ok(mov) : Results.NotFound());

        // ---------------- ALLOCATE ----------------

        g.MapPost("/registers/{id:guid}/allocate", async (
            Guid                          id,
            [FromBody] AllocateRequest    dto,
            ClaimsPrincipal               user,
            ActorResolver                 actors,
            CashService                   s,
            CancellationToken             ct) =>
        {
            // Allocation and the movement writes below share one shape: resolve, call the service,
            // and map InvalidOperationException to 409.
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            try
            {
                var rows = await s.AllocateAsync(id, dto, actor.UserId, ct);
                // The response pairs the allocated rows with the ConceptKind echoed from the
                // request, not a value read back from the service.
                return Results.Ok(new AllocateResponse(rows, dto.ConceptKind));
            }
            catch (InvalidOperationException ex) { return Results.Conflict(new { message = ex.Message }); }
        });

        // ---------------- DEBIT / CREDIT / TRANSFER / REPLENISH / WITHDRAW ----------------

        g.MapPost("/registers/{id:guid}/debit", async (Guid id, [FromBody] AddCashRequest dto, ClaimsPrincipal user, ActorResolver actors, CashService s, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            // The `with` expression copies the request and forces CashMovementCode to "DEBIT", so
            // any code the client sent is replaced; the credit route does the same with "CREDIT".
            try { return Results.Ok(await s.AddCashAsync(id, dto with { CashMovementCode = "DEBIT" }, actor.UserId, ct)); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { message = ex.Message }); }
        });

        g.MapPost("/registers/{id:guid}/credit", async (Guid id, [FromBody] AddCashRequest dto, ClaimsPrincipal user, ActorResolver actors, CashService s, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            try { return Results.Ok(await s.AddCashAsync(id, dto with { CashMovementCode = "CREDIT" }, actor.UserId, ct)); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { message = ex.Message }); }
        });

        // Transfers are not tied to a route register; both sides must be described in the
        // TransferRequest body.
        g.MapPost("/transfer", async ([FromBody] TransferRequest dto, ClaimsPrincipal user, ActorResolver actors, CashService s, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            try { return Results.Ok(await s.TransferAsync(dto, actor.UserId, ct)); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { message = ex.Message }); }
        });

        // Replenish and withdraw follow the same resolve, call and 409 mapping as debit and
        // credit.
        g.MapPost("/registers/{id:guid}/replenish", async (Guid id, [FromBody] ReplenishRequest dto, ClaimsPrincipal user, ActorResolver actors, CashService s, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            try { return Results.Ok(await s.ReplenishAsync(id, dto, actor.UserId, ct)); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { message = ex.Message }); }
        });

        // The ClaimsPrincipal carries [Realm(ActorRealm.Supervisor)], whereas most other handlers
        // here use no Realm attribute.
        g.MapPost("/registers/{id:guid}/withdraw", async (
            Guid                id,
            [FromBody] WithdrawRequest dto,
            [Realm(ActorRealm.Supervisor)] ClaimsPrincipal user,
            ActorResolver       actors,
            CashService         s,
            CancellationToken   ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            try { return Results.Ok(await s.WithdrawAsync(id, dto, actor.UserId, ct)); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { message = ex.Message }); }
        });

        // No try/catch: any exception from InitiateAsync propagates instead of becoming 409.
        g.MapPost("/registers/{id:guid}/initiate", async (Guid id, [FromBody] InitiateRequest dto, ClaimsPrincipal user, ActorResolver actors, CashService s, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            return Results.Ok(await s.InitiateAsync(id, dto, actor.UserId, ct));
        });

        // Closing maps service rule violations to 409 like the other movement writes.
        g.MapPost("/registers/{id:guid}/close", async (Guid id, [FromBody] CloseRequest dto, ClaimsPrincipal user, ActorResolver actors, CashService s, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            try { return Results.Ok(await s.CloseAsync(id, dto, actor.UserId, ct)); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { message = ex.Message }); }
        });

        // Two failure modes are distinguished: an unknown register or record becomes 404, a
        // rejected cut becomes 409. The exception types are unrelated, so the order of the catch
        // clauses does not matter.
        g.MapPost("/registers/{id:guid}/cut", async (
            Guid id,
            [FromBody] CutRequest dto,
            ClaimsPrincipal user,
            ActorResolver actors,
            CashService s,
            CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            try { return Results.Ok(await s.CutAsync(id, dto, actor.UserId, ct)); }
            catch (KeyNotFoundException) { return Results.NotFound(); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { message = ex.Message }); }
        });

        // Blind open uses the same resolve and 409 mapping.
        g.MapPost("/registers/{id:guid}/blind-open", async (Guid id, [FromBody] BlindOpenRequest dto, ClaimsPrincipal user, ActorResolver actors, CashService s, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            try { return Results.Ok(await s.BlindOpenAsync(id, dto, actor.UserId, ct)); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { message = ex.Message }); }
        });

        // The route id is a movement id, not a register id; the amendment is attributed to the
        // resolved actor.
        g.MapPost("/movements/{id:guid}/amend", async (Guid id, [FromBody] AmendCashMovementRequest dto, ClaimsPrincipal user, ActorResolver actors, CashService s, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            try { return Results.Ok(await s.AmendAsync(id, dto, actor.UserId, ct)); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { message = ex.Message }); }
        });

        // The ClaimsPrincipal is marked [Realm(ActorRealm.Any)]; the body is bound by inference as
        // in the concept update.
        g.MapPost("/registers/{id:guid}/control", async (ControlRequest dto, [Realm(ActorRealm.Any)] ClaimsPrincipal user, ActorResolver actors, CashService s, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            try { return Results.Ok(await s.ControlAsync(dto, actor.UserId, ct)); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { message = ex.Message }); }
        });

        // Same Realm and binding shape as /control.
        g.MapPost("/registers/{id:guid}/close-status", async (CloseStatusRequest dto, [Realm(ActorRealm.Any)] ClaimsPrincipal user, ActorResolver actors, CashService s, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            try { return Results.Ok(await s.CloseStatusAsync(dto, actor.UserId, ct)); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { message = ex.Message }); }
        });

        // Mapped on app outside the /api/cash group, hence the explicit RequireAuthorization; a
        // null detail becomes 404.
        app.MapGet("/api/registers/{id:guid}/detail", async (Guid id, CashService s, CancellationToken ct) =>
        {
            var detail = await s.GetRegisterDetailAsync(id, ct);
            return detail is null ? Results.NotFound() : Results.Ok(detail);
        }).RequireAuthorization();

        // Both the register and the movement come from the route. The service result is returned
        // directly, and a missing actor throws as in /sessions.
        g.MapPost("/registers/{id:guid}/movements/{movementId:guid}/void", async (
            Guid id,
            Guid movementId,
            VoidCashMovementRequest r,
            ClaimsPrincipal u,
            ActorResolver a,
            CashService s,
            CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct) ?? throw new UnauthorizedAccessException();
            return await s.VoidAsync(id, movementId, r, actor.UserId, ct);
        });

        // onlyUnread is a non-nullable bool, so minimal APIs treat it as required; a request
        // without it is rejected with 400 before the handler runs. Both register filters are
        // optional.
        g.MapGet("/messages", async (
                [FromQuery] Guid? fromRegisterId,
                [FromQuery] Guid? toRegisterId,
                [FromQuery] bool onlyUnread,
                CashService s, CancellationToken ct)
            => Results.Ok(await s.ListMessagesAsync(fromRegisterId, toRegisterId, onlyUnread, ct)));

        // The Actor field is overwritten with the resolved DisplayName, so a client cannot set the
        // sender name shown on the message.
        g.MapPost("/messages", async (SendCashMessageRequest dto, ClaimsPrincipal user, ActorResolver actors, CashService s, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            try
            {
                var created = await s.SendMessageAsync(dto with { Actor = actor.DisplayName }, actor.UserId, ct);
                return Results.Ok(created);
            }
            catch (InvalidOperationException ex) { return Results.Conflict(new { message = ex.Message }); }
        });

        // Responses get the same overwrite of Actor as new messages.
        g.MapPost("/messages/{id:guid}/respond", async (Guid id, [FromBody] RespondCashMessageRequest dto, ClaimsPrincipal user, ActorResolver actors, CashService s, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            try { return Results.Ok(await s.RespondAsync(id, dto with { Actor = actor.DisplayName }, actor.UserId, ct)); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { message = ex.Message }); }
        });

        // ---------------- BORRADOS COBRO TARJ ----------------

        g.MapGet("/borrados", async (string? user, int? daysBack, CashService s, CancellationToken ct)
            => Results.Ok(await s.ListBorradosAsync(user, Math.Clamp(daysBack ?? 30, 1, 365), ct)));

        // ---------------- HEARTBEAT ----------------

        g.MapPost("/machines/heartbeat", async (HeartbeatRequest dto, ClaimsPrincipal user, ActorResolver actors, CashService s, CancellationToken ct) =>
        {
            // Besides the group's authentication, this route also requires the "DesktopOnly"
            // policy attached at the end of the mapping.
            var actor = await actors.ResolveAsync(user, ct);
            if (actor is null) return Results.Unauthorized();
            // RegisteredBy and UserId are replaced from the resolved actor, so values sent by the
            // machine for these fields are ignored.
            dto = dto with { RegisteredBy = actor.DisplayName, UserId = actor.UserId };
            return Results.Ok(await s.HeartbeatAsync(dto, actor.UserId, ct));
        }).RequireAuthorization("DesktopOnly");
    }

    /// <summary>
    /// Loads every movement for the register (or for a null registerId, whatever the service
    /// returns for it), then filters and totals in memory.
    /// </summary>
    private static async Task<IResult> BalanceAsync(Guid? registerId, bool onlyActive, CashService s, CancellationToken ct)
    {
        // The date and voided filters are passed as null, so the service applies none of them; any
        // date restriction happens on the next line.
        var rows = await s.GetMovementsAsync(registerId, null, null, null, ct);
        // With onlyActive true, only rows dated today by UTC survive; with false, the left side of
        // || keeps every row.
        var ordered = rows.Where(r => !onlyActive || r.OperationDate == DateOnly.FromDateTime(DateTime.UtcNow)).OrderBy(r => r.CreatedUtc).ToArray();
        // One balance is produced per ConceptCurrency, so different currencies are never added
        // together.
        var grouped = ordered.GroupBy(r => r.ConceptCurrency).Select(g =>
        {
            // Each movement adds Direction × Amount. For example, rows (+1, 500) and (−1, 200) in
            // the same currency give 300 with a count of 2.
            var balance = 0m;
            foreach (var m in g) balance += m.Direction * m.Amount;
            return new CashBalanceDto(g.Key, balance, g.Count());
        }).ToArray();
        // No movements today yields an empty array with 200 OK, not 404.
        return Results.Ok(grouped);
    }
}
