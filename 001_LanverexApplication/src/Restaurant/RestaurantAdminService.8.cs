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

        Product product = await _store.FirstOrDefaultAsync(_store.Query<Product>().Where(p => p.Id == productId), ct)
            ?? throw AppException.NotFound("product.not_found", "El producto no existe.");

        // A null station skips this existence check.
        if (r.StationId is { } sid && !await _store.AnyAsync(_store.Query<KitchenStation>().Where(s => s.Id == sid), ct))
            throw AppException.NotFound("station.not_found", "La estación no existe.");

        // Duplicates are removed so the count check below compares against distinct ids, and the
        // deduplicated list is what gets stored.
        var groupIds = r.ModifierGroupIds.Distinct().ToList();
        if (groupIds.Count > 0 &&
            await _store.CountAsync(_store.Query<ModifierGroup>().Where(g => groupIds.Contains(g.Id)), ct) != groupIds.Count)
            throw AppException.NotFound("modifier.not_found", "Uno de los grupos de modificadores no existe.");

        var info = await _store.FirstOrDefaultAsync(_store.Query<ProductKitchenInfo>().Where(k => k.ProductId == productId), ct);
        // A product without kitchen settings gets a new record on its first save.
        if (info is null) { info = new ProductKitchenInfo(productId); _store.Add(info); }
        info.Update(r.StationId, r.Course, groupIds, r.PrepMinutes);

        // Changes are saved before the menu update is announced, so a failed save never publishes
        // an update.
        await _unitOfWork.SaveChangesAsync(ct);
        await _changes.PublishAsync(RestaurantChange.Menu, ct);

        var categories = (await _store.ListAsync(_store.Query<Category>(), ct))
            .ToDictionary(c => c.Id, c => c.Name);
        var categoryStations = await CategoryStationsAsync(_store, ct);
        return ToDto(product, info, categories, categoryStations);
    }
}
