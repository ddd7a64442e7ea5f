using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Restaurant;
namespace Lanverex.Application.Restaurant;
public sealed partial class RestaurantAdminService
{
    /// <summary>
    /// Crea un grupo de opciones (con sus opciones) o, conservando el identificador, lo reemplaza entero. Las opciones vienen
    /// con su identificador cuando ya existían.
    /// </summary>
    public async Task<ModifierGroupDto> SaveModifierGroupAsync(Guid? id, SaveModifierGroupRequest r, Actor actor, CancellationToken ct = default)
    {
        actor.Require("catalog.manage");
        var grupo = id is null
            ? new ModifierGroup(r.Name)
            : (await db.FirstOrDefaultAsync(db.Query<ModifierGroup>().Where(g => g.Id == id), ct)) ?? throw AppException.NotFound("modifier.not_found", "El grupo no existe.");
        // A group loaded from the query needs no Add; only a new one is added.
        if (id is null) db.Add(grupo);
        grupo.Update(r.Name, r.Required, r.MinSelect, r.MaxSelect, r.SortOrder, r.IsActive, (ModifierKind?)r.Kind);
        grupo.SetHalves(r.AllowsHalves, (HalfPricing)r.HalfPricing);
        // Cada opción puede decir cuánto se le descuenta al inventario cuando se pide: un producto y una cantidad.
        // Lo que descuenta tiene que ser un producto que controle inventario o una receta.
        var ingredientIds = r.Options.Where(o => o.ProductId != null).Select(o => o.ProductId!.Value).Distinct().ToList();
        var ingredientes = await db.ListAsync(db.Query<Product>().Where(p => ingredientIds.Contains(p.Id)), ct);
        // ingredientIds is deduplicated, so fewer products found means some id matched no product.
        // Only recipes, or Unidad products that track stock, pass.
        if (ingredientes.Count != ingredientIds.Count || ingredientes.Any(p => p.Kind != ProductKind.Kit && (p.Kind != ProductKind.Standard || !p.TrackStock)))
            throw new AppException(AppErrorKind.Validation, "modifier.ingredient", "Lo que descuenta cada opción debe ser un producto que controle inventario o una receta.");
        grupo.SetOptions(r.Options.Select(o => (o.Id, o.Name, o.Price, o.IsActive, o.ProductId, o.Quantity)).ToList());
        await uow.SaveChangesAsync(ct);
        // Published only after the save succeeds, so a failed save announces no menu change.
        await events.PublishAsync(RestaurantChange.Menu, ct);
        // The helper takes a list, so the single group is wrapped and read back at index 0.
        return (await WithIngredientNamesAsync(new() { RestaurantService.ToDto(grupo) }, ct))[0];
    }

    /// <summary>The groups with the stock product of each option named, with its unit.</summary>
    private async Task<List<ModifierGroupDto>> WithIngredientNamesAsync(List<ModifierGroupDto> groups, CancellationToken ct)
    {
        var ids = groups.SelectMany(g => g.Options).Where(o => o.ProductId != null).Select(o => o.ProductId!.Value).Distinct().ToList();
        var products = (await db.ListAsync(db.Query<Product>().Where(p => ids.Contains(p.Id)), ct)).ToDictionary(p => p.Id);
        return groups.Select(g => g with
        {
            Options = g.Options.Select(o => o.ProductId is { } pid && products.TryGetValue(pid, out var p)
                ? o with { ProductName = p.Name, ProductUnit = p.Unit } : o).ToList(),
        }).ToList();
    }
}
