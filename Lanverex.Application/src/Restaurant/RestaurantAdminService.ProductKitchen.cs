/*
 * Saves a product's kitchen settings after checking the caller's permission and that the product,
 * any given station and every listed modifier group exist, creating the settings row on first
 * save. It then commits, publishes a menu change and returns the product rebuilt with category
 * names and stations.
 */
using Microsoft.Extensions.DependencyInjection;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Restaurant;

namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantAdminService
{
    public async Task<ProductKitchenDto> SaveProductKitchenAsync(
        Guid productId, SaveProductKitchenRequest r, Actor actor, CancellationToken ct)
    {
        actor.Require("catalog.manage");

        Product product = await db.FirstOrDefaultAsync(db.Query<Product>().Where(p => p.Id == productId), ct)
            ?? throw AppException.NotFound("product.not_found", "El producto no existe.");

        // StationId is optional; when null, no station check runs.
        if (r.StationId is { } sid && !await db.AnyAsync(db.Query<KitchenStation>().Where(s => s.Id == sid), ct))
            throw AppException.NotFound("station.not_found", "La estación no existe.");

        // Duplicates are removed so the count check holds: ids [A, A, B] become [A, B], needing
        // two matches.
        var groupIds = r.ModifierGroupIds.Distinct().ToList();
        if (groupIds.Count > 0 &&
            await db.CountAsync(db.Query<ModifierGroup>().Where(g => groupIds.Contains(g.Id)), ct) != groupIds.Count)
            throw AppException.NotFound("modifier.not_found", "Uno de los grupos de modificadores no existe.");

        var info = await db.FirstOrDefaultAsync(db.Query<ProductKitchenInfo>().Where(k => k.ProductId == productId), ct);
        // A product's first save adds a new row; later saves update it.
        if (info is null) { info = new ProductKitchenInfo(productId); db.Add(info); }
        info.Update(r.StationId, (Course)r.Course, groupIds, r.PrepMinutes);

        await uow.SaveChangesAsync(ct);
        // Publishing follows the commit, so a failed save raises no menu event.
        await events.PublishAsync(RestaurantChange.Menu, ct);

        var categories = (await db.ListAsync(db.Query<Category>(), ct))
            .ToDictionary(c => c.Id, c => c.Name);
        var categoryStations = await CategoryStationsAsync(db, ct);
        return ToDto(product, info, categories, categoryStations);
    }
}
