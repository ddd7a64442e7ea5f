using System.Globalization;
using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Core;
using Lanverex.Domain.Entities;
using Lanverex.Server.Auth;

namespace Lanverex.Server;

/// <summary>
/// Reverse inventory adjustment endpoints. A single atomic
/// <c>POST /adjustments</c> appends the rollback sales, restitution
/// movements, journal entries and the optional loss note in one
/// transaction. <c>GET /adjustments/{productId}</c> reads back the
/// most recent reverse trail for a product so the client can show
/// "ajustado · usuario · hora" badges.
/// </summary>
public static partial class AdjustmentEndpoints
{
    public static void MapAdjustmentEndpoints(WebApplication app)
    {
        var g = app.MapGroup("/adjustments").RequireAuthorization();

        // POST /adjustments -- atomic reverse adjustment. The server
        // derives rollback rows from the journal (authoritative), checks
        // monotonicity against existing reverse entries, appends sales +
        // movements + journal entries, and optionally a note. On success
        // it returns the created row so the client can reconcile the
        // optimistic badge. Idempotent: the same client key replays the
        // outcome without double-applying.
        g.MapPost("/", async (
            FullAdjustmentRequest r,
            ClaimsPrincipal user,
            ActorResolver a,
            InventoryService s,
            OperationKeys k,
            CancellationToken ct) =>
        {
            // The replay lookup runs before actor resolution and before ApplyAdjustment, so a
            // repeated key returns the stored outcome without touching inventory again.
            string clientKey = EffectiveKey(user, r.ClientRequestKey);
            if (k.TryGet(clientKey, out AdjustmentOutcome cached))
            {
                // A replay rebuilds the same DTO shape as a fresh call, with the same round-trip
                // "O" timestamp, so the client cannot tell a replay from a first response.
                return new AdjustmentDto(
                    cached.Id,
                    cached.ProductId,
                    cached.Type,
                    cached.FromQty,
                    cached.ToQty,
                    cached.AppliedBy,
                    cached.AppliedByName,
                    cached.Windows,
                    cached.At.ToString("O", CultureInfo.InvariantCulture));
            }

            // A null or unrecognised type falls back to "rows". The normalised value, not the raw
            // request value, is what gets stored and echoed back.
            var adjustmentType = r.Type is "rows" or "value" or "refund"
                ? r.Type
                : "rows";
            (Guid? actorOn, string? actorName, bool admin) = await a.ResolveAsync(user, ct);
            var result = await s.ApplyAdjustment(
                r.ProductId, r.ToQty, adjustmentType, r.Reason,
                r.Movements, r.Note, actorOn, actorName, admin, ct);
            var outcome = new AdjustmentOutcome
            {
                ProductId = r.ProductId,
                Type = adjustmentType,
                FromQty = result.AdjustmentRow.FromQty,
                ToQty = result.AdjustmentRow.ToQty,
                AppliedBy = result.AdjustmentRow.AppliedByUserId,
                AppliedByName = result.AdjustmentRow.AppliedByName,
                Id = result.AdjustmentRow.Id,
                NoteId = result.AdjustmentRow.NoteId,
                Windows = result.AdjustmentRow.Windows,
                At = result.AdjustmentRow.Timestamp,
            };
            // The outcome is remembered only after ApplyAdjustment returns. If it throws, nothing
            // is cached and a retry with the same key runs the adjustment again.
            k.Remember(clientKey, outcome);

            var dto = new AdjustmentDto(
                outcome.Id,
                outcome.ProductId,
                outcome.Type,
                outcome.FromQty,
                outcome.ToQty,
                outcome.AppliedBy,
                outcome.AppliedByName,
                outcome.Windows,
                outcome.At.ToString("O", CultureInfo.InvariantCulture));

            // Both branches return the same body. SetWriteNotApplied is called with the row's FSeq
            // only when the quantity changed or orphaned sales journal entries were reported.
            if (result.AdjustmentRow.FromQty == result.AdjustmentRow.ToQty
                && result.SalesJournalOrphaned == 0)
            {
                return dto;
            }

            OperationKeys.SetWriteNotApplied(result.AdjustmentRow.FSeq);
            return dto;
        });

        // GET /adjustments/{productId} -- server-first read of the
        // per-(productId, windows) adjustment marks. Returns one slot per
        // window ("diaria", "diaria-pre18", "semanal", "mensual") so the
        // client can do a single direct lookup per product click. Used to
        // render "-5·ayer 18:32" chips and to detect stale local state
        // across devices.
        g.MapGet("/{productId:guid}", async (
            Guid productId,
            InventoryService inv,
            CancellationToken ct) =>
        {
            var latest = await inv.ReadLatestAdjustments(productId, ct);
            // There are five slots but the switch fills only indices 0–3, so the last slot is
            // always null in this response.
            var slots = new AdjustmentSlotDto?[5];
            foreach (var kv in latest)
            {
                int idx = kv.Key switch
                {
                    "diaria" => 0,
                    "diaria-pre18" => 1,
                    "semanal" => 2,
                    "mensual" => 3,
                    _ => -1,
                };
                // Window keys outside the four known names are skipped instead of failing the
                // read.
                if (idx < 0)
                {
                    continue;
                }
                // Delta is ToQty minus FromQty; for example, from 12 to 7 gives -5. A null By is
                // shown as "--".
                slots[idx] = new AdjustmentSlotDto(
                    kv.Value.At.ToString("O", CultureInfo.InvariantCulture),
                    kv.Value.ToQty - kv.Value.FromQty,
                    kv.Value.FromQty,
                    kv.Value.ToQty,
                    kv.Value.Type,
                    kv.Value.By ?? "--",
                    kv.Value.ByName,
                    kv.Value.Note);
            }
            return Results.Ok(new AdjustmentSnapshotDto(productId, slots));
        });
    }
}
