/*
 * Handles restaurant table administration: one method builds an id-to-name lookup over categories,
 * products and brands, and another creates or updates a dining table. Saving checks permission,
 * the zone, the waiter and the name before touching the table. Changes are saved through the unit
 * of work, and only then is a floor change event published.
 */
using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Admin;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Restaurant;

namespace Lanverex.Application.Restaurant;

/// <summary>
/// Restaurantes — administración: zonas (con su plano de mesas) y mesas.
/// </summary>
public sealed partial class RestaurantAdminService
{
    public async Task<Dictionary<Guid, string>> PriceRuleTargetNamesAsync(CancellationToken ct)
    {
        var categories = await db.ListAsync(db.Query<Category>(), ct);
        // Categories seed the map; a product or brand sharing an id overwrites the earlier name,
        // since the indexer assigns rather than adds.
        var names = categories.ToDictionary(c => c.Id, c => c.Name);
        var products = await db.ListAsync(db.Query<Product>().Select(p => new { p.Id, p.Name }), ct);
        foreach (var p in products) names[p.Id] = p.Name;
        var brands = await db.ListAsync(db.Query<Brand>().Select(b => new { b.Id, b.Name }), ct);
        foreach (var b in brands) names[b.Id] = b.Name;
        return names;
    }

    /// <summary>Crea o actualiza una mesa.</summary>
    public async Task<TableDto> SaveTableAsync(SaveTableRequest r, Guid? id, Actor actor, CancellationToken ct)
    {
        // The permission check runs before any query, so a caller without permission learns
        // nothing about zones or tables.
        actor.Require("settings.manage");

        if (!await db.AnyAsync(db.Query<DiningZone>().Where(z => z.Id == r.ZoneId), ct))
            throw AppException.NotFound("zone.not_found", "La zona no existe.");
        await RequireWaiterAsync(r.WaiterId, ct);
        // The name is trimmed and upper-cased only for the clash check.
        var name = r.Name.Trim().ToUpperInvariant();
        // On create, id is null, so no table is excluded; only active tables count as clashes.
        var clash = await db.AnyAsync(db.Query<DiningTable>().Where(
            t => t.Name == name && t.Id != id && t.IsActive), ct);
        if (clash) throw AppException.Conflict("table.duplicate", $"Ya existe la mesa {name}.");

        DiningTable table;
        if (id is null)
        {
            var count = await db.CountAsync(db.Query<DiningTable>().Where(t => t.ZoneId == r.ZoneId), ct);
            // New tables get a default plan position from the zone's current table count on a
            // 6-column grid with 16-unit spacing. Example: count 7 gives x = 4 + (7 % 6) * 16 = 20
            // and y = 4 + (7 / 6 % 6) * 16 = 20. Positions repeat after 36 tables.
            table = new DiningTable(r.ZoneId, r.Name, r.Seats, (TableShape)r.Shape, 4 + count % 6 * 16, 4 + count / 6 % 6 * 16);
            // The constructor takes no active flag, so an inactive new table is switched off
            // through Update.
            if (!r.IsActive) table.Update(r.ZoneId, r.Name, r.Seats, (TableShape)r.Shape, false);
            db.Add(table);
        }
        else
        {
            table = await RequireTableAsync(id.Value, ct);
            // A table with an open account cannot be deactivated.
            if (!r.IsActive && await TableBusyAsync(table.Id, ct))
                throw AppException.Conflict("table.busy", "La mesa tiene una cuenta abierta; ciérrela antes de desactivarla.");
            table.Update(r.ZoneId, r.Name, r.Seats, (TableShape)r.Shape, r.IsActive);
        }

        table.AssignWaiter(r.WaiterId);
        await uow.SaveChangesAsync(ct);
        // Publishing after SaveChangesAsync means listeners only hear about persisted changes.
        await events.PublishAsync(RestaurantChange.Floor, ct);
        return ToDto(table);
    }
}
