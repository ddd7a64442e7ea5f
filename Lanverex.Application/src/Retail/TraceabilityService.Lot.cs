/*
 * Builds the history of one lot. It loads the lot and all of its stock movements in time order,
 * and keeps a running balance per warehouse after each movement. It then loads the document
 * context, drops what the actor's site cannot see, and merges the remaining movements into events.
 * Last, it adds the lot's visible stock and the days left before expiry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

public sealed partial class TraceabilityService
{
    public async Task<LotHistoryDto> GetLotHistoryAsync(Actor actor, Guid lotId, CancellationToken ct = default)
    {
        var lot = await data.FirstOrDefaultAsync(data.Query<Lot>()
            .Where(l => l.Id == lotId), ct)
            ?? throw AppException.NotFound("lot.not_found", "Lote no encontrado.");
        var site = await sites.ForAsync(actor, ct);

        // El lote ya trae el producto.
        var pid = lot.ProductId;

        // Ties on OccurredUtc are broken by Id, so the running balance below comes out the same on
        // every call.
        var movements = (await data.ListAsync(data.Query<StockMovement>()
                .Where(m => m.ProductId == pid && m.LotId == lotId), ct))
            .OrderBy(m => m.OccurredUtc).ThenBy(m => m.Id)
            .ToList();

        // Acumulado hacia adelante, por bodega.
        var running = new Dictionary<Guid, decimal>();
        // Maps each movement to its warehouse's balance just after it. The balance is taken over
        // every movement, before site filtering. Example: in one warehouse, +10 and then -3 give
        // 10 and 7.
        var after = new Dictionary<Guid, decimal>();
        foreach (var m in movements)
            after[m.Id] = running[m.WarehouseId] = running.GetValueOrDefault(m.WarehouseId) + m.Quantity;

        var context = await LoadContextAsync(movements
            .Where(m => m.DocumentId != null)
            .Select(m => m.DocumentId!.Value)
            .Distinct()
            .ToList(), ct);

        var (kept, hidden) = Split(movements, context, site);
        // An event covering several movements shows the balance after its last movement.
        var events = Group(kept)
            .Select(g => ToEvent(g.First, g.Movements, context, null, after[g.Movements[^1].Id]))
            .ToList();

        var biz = await reference.BusinessAsync(ct);
        // "Today" is the calendar date in the business time zone, not in UTC.
        var today = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, biz.TimeZoneId));
        var products = await data.FirstOrDefaultAsync(data.Query<Product>()
            .Where(p => p.Id == pid)
            .Select(p => new { p.Code, p.Name }), ct);
        var stockRows = await data.ListAsync(site.Of(data.Query<LotStock>())
            .Where(s => s.LotId == lotId).Select(s => s.Quantity), ct);
        // Only LotStock rows in warehouses the site allows are summed.
        var stock = stockRows.Sum();

        // The days to expiry are the expiry date minus today: 5 if it expires in five days,
        // negative once expired, null with no expiry date. A missing product gives an empty code
        // and name.
        var dto = new LotDto(lot.Id, pid, products?.Code ?? "", products?.Name ?? "",
            lot.Number, lot.ExpiresOn, stock, lot.ExpiresOn is { } d ? d.DayNumber - today.DayNumber : null);
        return new LotHistoryDto(dto, events, hidden);
    }
}
