/*
 * Checks a bulk table request, builds names from an upper-cased prefix plus each number, and
 * rejects the batch if any active table already uses one of those names. It then places the new
 * tables on a grid below the zone's active tables, saves them together and publishes one floor
 * change.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Restaurant;

namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantAdminService
{
    // ---------- Mesas ----------

    /// <summary>Create up to 100 tables in one go, numbered from the requested start
    /// with an optional prefix. Names already used by an active table are rejected.
    /// The new tables are laid out in a grid below the zone's existing tables, or from
    /// the top when they would not fit.</summary>
    public async Task<IReadOnlyList<TableDto>> AddTablesInBulkAsync(BulkTablesRequest r, Actor actor, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        if (r.Count is < 1 or > 100)
            throw new DomainException("table.bulk_count", "Indique entre 1 y 100 mesas.");
        if (r.Start is < 0 or > 99999)
            throw new DomainException("table.bulk_start", "El número inicial debe estar entre 0 y 99.999.");

        if (!await db.AnyAsync(db.Query<DiningZone>().Where(z => z.Id == r.ZoneId), ct)) throw AppException.NotFound("zone.not_found", "La zona no existe.");
        await RequireWaiterAsync(r.WaiterId, ct);

        var prefix = (r.Prefix ?? "").Trim().ToUpperInvariant();
        // Numbers are padded to two digits: prefix " a" becomes "A", and start 5 with count 3
        // gives A05, A06, A07; numbers above 99 keep all their digits.
        var names = Enumerable.Range(r.Start, r.Count).Select(n => $"{prefix}{n:00}").ToList();
        if (names.Any(n => n.Length > 20)) throw new DomainException("table.name_length", "El nombre de la mesa no puede pasar de 20 caracteres.");

        // The query does not filter by zone, so a name used by an active table in any zone
        // conflicts; the message shows at most eight names, sorted.
        var dup = await db.ListAsync(db.Query<DiningTable>().Where(t => t.IsActive && names.Contains(t.Name)).Select(t => t.Name), ct);
        if (dup.Count > 0) throw AppException.Conflict("table.duplicate", $"Ya existen las mesas {string.Join(", ", dup.Order().Take(8))}{(dup.Count > 8 ? "…" : "")}. Cambie el número inicial o el prefijo.");

        var existing = await db.ListAsync(db.Query<DiningTable>().Where(t => t.ZoneId == r.ZoneId && t.IsActive), ct);

        var size = r.Shape switch { TableShapeKind.Round => 16m, TableShapeKind.Rectangle => 24m, _ => 11m };
        // Each column needs the table width plus a 5-unit gap within 97 units: round gives 97/21,
        // truncated to 4 columns, rectangle gives 3 and other shapes give 6.
        var cols = Math.Max(1, (int)(97 / (size + 5)));
        var rows = (r.Count + cols - 1) / cols;
        var bottom = existing.Count == 0 ? 4m : existing.Max(t => t.Y + t.Height) + 7;
        // Example: 10 round tables need 3 rows of 18; if existing tables end at 50, the start is
        // 57, and 57 + 54 passes 100, so the grid starts at 4 instead.
        if (bottom + rows * 18m > 100m) bottom = 4m;
        var created = new List<DiningTable>();
        for (var i = 0; i < r.Count; i++)
        {
            var x = 4m + (i % cols) * (size + 5);
            var y = bottom + (i / cols) * 18m;
            var t = new DiningTable(r.ZoneId, names[i], r.Seats, (TableShape)r.Shape, x, y);
            t.Move(x, y, size, 11);
            t.AssignWaiter(r.WaiterId);
            db.Add(t);
            created.Add(t);
        }
        await uow.SaveChangesAsync(ct);
        // The event is published only after the save succeeds.
        await events.PublishAsync(RestaurantChange.Floor, ct);
        return created.Select(ToDto).ToList();
    }
}
