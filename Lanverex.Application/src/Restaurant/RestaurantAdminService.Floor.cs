/*
 * Administers the restaurant floor and kitchens: dining zones, table positions, kitchen stations
 * with their printers, and each product's kitchen settings. Every change checks settings.manage
 * and saves through the unit of work before publishing a RestaurantChange. Zones and tables
 * publish Floor and stations publish Kitchen, and a save that throws publishes nothing. Reads
 * build DTOs from the store. The product kitchen view joins active products with their kitchen
 * info, their category names and the stations assigned by category.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Restaurant;

namespace Lanverex.Application.Restaurant;

/// <summary>Zonas, posición de las mesas, cocinas y la carta de cocina de cada producto.</summary>
public sealed partial class RestaurantAdminService
{
    public async Task<IReadOnlyList<ZoneDto>> GetZonesAsync(CancellationToken ct)
    {
        // Soft-deleted zones are left out, and zones with the same sort order fall back to name
        // order.
        var zones = await db.ListAsync(db.Query<DiningZone>().Where(z => z.DeletedUtc == null)
            .OrderBy(z => z.SortOrder).ThenBy(z => z.Name), ct);
        return zones.Select(z => new ZoneDto(z.Id, z.Name, z.SortOrder, z.IsActive)).ToList();
    }

    /// <summary>Crea o actualiza una zona del salón.</summary>
    public async Task<ZoneDto> SaveZoneAsync(Actor actor, Guid? id, SaveZoneRequest r, CancellationToken ct)
    {
        actor.Require("settings.manage");
        DiningZone zone;
        if (id is null)
        {
            zone = new DiningZone(r.Name, r.SortOrder);
            // The constructor takes no active flag, so a new inactive zone is switched off through
            // Update before it is added.
            if (!r.IsActive) zone.Update(r.Name, r.SortOrder, false);
            db.Add(zone);
        }
        else
        {
            // An unknown id throws NotFound with zone.not_found and nothing is saved or published.
            zone = await db.FirstOrDefaultAsync(db.Query<DiningZone>().Where(z => z.Id == id), ct)
                   ?? throw AppException.NotFound("zone.not_found", "La zona no existe.");
            zone.Update(r.Name, r.SortOrder, r.IsActive);
        }

        await uow.SaveChangesAsync(ct);
        await events.PublishAsync(RestaurantChange.Floor, ct);
        return new ZoneDto(zone.Id, zone.Name, zone.SortOrder, zone.IsActive);
    }

    /// <summary>Coloca una mesa en el plano del salón.</summary>
    public async Task<TableDto> MoveTableAsync(Actor actor, Guid id, MoveTableRequest r, CancellationToken ct)
    {
        actor.Require("settings.manage");
        var table = await RequireTableAsync(id, ct);
        table.Move(r.X, r.Y, r.Width, r.Height);
        await uow.SaveChangesAsync(ct);
        await events.PublishAsync(RestaurantChange.Floor, ct);
        return ToDto(table);
    }

    /// <summary>Crea o actualiza una cocina (estación) y su impresora.</summary>
    public async Task<StationDto> SaveStationAsync(Actor actor, Guid? id, SaveStationRequest r, CancellationToken ct)
    {
        actor.Require("settings.manage");
        KitchenStation station;
        if (id is null)
        {
            station = new KitchenStation(r.Name, r.SortOrder);
            db.Add(station);
        }
        else
        {
            station = await RequireStationAsync(id.Value, ct);
        }

        // New and existing stations both take every field from the request here, so the
        // constructor's name and order are overwritten with the same values.
        station.Update(r.Name, r.Printer, r.BackupPrinter, r.PaperWidthMm, r.IsActive, r.SortOrder);
        await uow.SaveChangesAsync(ct);
        await events.PublishAsync(RestaurantChange.Kitchen, ct);
        return ToDto(station);
    }

    /// <summary>Imprime una comanda de prueba en la impresora de la cocina; devuelve lo que pasó.</summary>
    public async Task<string> TestStationAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("settings.manage");
        var station = await RequireStationAsync(id, ct);
        // Without a print service or a printer name nothing is sent, and the message says the
        // station's orders appear only on the kitchen screen.
        if (printer is null || string.IsNullOrWhiteSpace(station.Printer))
        {
            return $"{station.Name} no tiene impresora: sus comandas se ven solo en la pantalla de cocina.";
        }

        var document = new PrintDocumentDto("Prueba " + station.Name,
        [
            new(PrintLineKind.Text, "PRUEBA DE IMPRESORA", PrintAlign.Center, Bold: true),
            new(PrintLineKind.Text, station.Name, PrintAlign.Center),
            new(PrintLineKind.Text, clock.UtcNow.ToString("yyyy-MM-dd HH:mm") + " UTC", PrintAlign.Center),
            new(PrintLineKind.Feed),
            new(PrintLineKind.Cut),
        ]);
        var failure = await printer.PrintAsync(station.Printer, document, station.PaperWidthMm, ct);
        // A null from PrintAsync counts as success; any other text is returned as it is, so the
        // caller always gets a sentence to show.
        return failure is null ? $"La prueba salió por {station.Printer}." : failure;
    }

    public async Task<IReadOnlyList<ModifierGroupDto>> GetModifierGroupsAsync(CancellationToken ct)
    {
        var groups = await db.ListAsync(db.Query<ModifierGroup>().OrderBy(g => g.SortOrder).ThenBy(g => g.Name), ct);
        return await WithIngredientNamesAsync([.. groups.Select(RestaurantService.ToDto)], ct);
    }

    /// <summary>En cuántos productos se usa cada grupo de opciones.</summary>
    public async Task<IReadOnlyDictionary<Guid, int>> GetModifierUsesAsync(CancellationToken ct)
    {
        var infos = await db.ListAsync(db.Query<ProductKitchenInfo>().Where(k => k.ModifierGroupIds != null), ct);
        // Counts occurrences across products: groups that no product uses are absent rather than
        // zero, and a product that lists a group twice adds two.
        return infos.SelectMany(k => k.ModifierGroups).GroupBy(g => g).ToDictionary(g => g.Key, g => g.Count());
    }

    /// <summary>La cocina, el tiempo y las opciones de cada producto que se vende.</summary>
    public async Task<IReadOnlyList<ProductKitchenDto>> GetProductKitchenAsync(CancellationToken ct)
    {
        var products = await db.ListAsync(db.ReadOnly<Product>().Where(p => p.IsActive && !p.IsIngredient).OrderBy(p => p.Name), ct);
        // ToDictionary throws if two kitchen info rows share a product.
        var kitchen = (await db.ListAsync(db.ReadOnly<ProductKitchenInfo>(), ct)).ToDictionary(k => k.ProductId);
        var categories = (await db.ListAsync(db.Query<Category>(), ct)).ToDictionary(c => c.Id, c => c.Name);
        // The stations assigned by category are loaded once and passed to Map for every product.
        var byCategory = await CategoryStationsAsync(db, ct);
        return products.Select(p => Map(p, byCategory, kitchen, categories)).ToList();
    }

    public async Task<ProductKitchenDto> GetProductKitchenAsync(Guid productId, CancellationToken ct)
    {
        var product = await db.FirstOrDefaultAsync(db.ReadOnly<Product>().Where(p => p.Id == productId), ct)
                      ?? throw AppException.NotFound("product.not_found", "El producto no existe.");
        // Kitchen info may not exist for the product, in which case ToDto receives null.
        var info = await db.FirstOrDefaultAsync(db.ReadOnly<ProductKitchenInfo>().Where(k => k.ProductId == productId), ct);
        var categories = (await db.ListAsync(db.Query<Category>(), ct)).ToDictionary(c => c.Id, c => c.Name);
        return ToDto(product, info, categories, await CategoryStationsAsync(db, ct));
    }

    /// <summary>
    /// Used by the station edit and the test print; inactive stations are found as well.
    /// </summary>
    private async Task<KitchenStation> RequireStationAsync(Guid id, CancellationToken ct) =>
        await db.FirstOrDefaultAsync(db.Query<KitchenStation>().Where(s => s.Id == id), ct)
        ?? throw AppException.NotFound("station.not_found", "La cocina no existe.");
}
