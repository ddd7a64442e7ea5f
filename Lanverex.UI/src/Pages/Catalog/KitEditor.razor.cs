using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Catalog;

/// <summary>
/// La receta de un combo o preparación: sus componentes con la cantidad, lo que rinde y si se
/// produce por lotes. Se guarda (<see cref="ICatalogAdvancedClient.SetKitAsync"/>) una vez
/// guardado el producto; quitar todos los componentes lo deja estándar.
/// </summary>
public partial class KitEditor
{
    [Inject] private ICatalogAdvancedClient Advanced { get; set; } = null!;

    [Parameter] public ProductDto? Product { get; set; }

    /// <summary>Hay cambios en la receta que guardar.</summary>
    public bool Changed { get; private set; }

    private List<Component> _components = [];
    private decimal _yield = 1;
    private bool _batches;

    protected override void OnInitialized()
    {
        if (Product is not { Kind: ProductType.Kit } p) return;
        _components = (p.Components ?? []).Select(c => new Component(c.ProductId, c.Code, c.Name) { Quantity = c.Quantity }).ToList();
        _yield = p.RecipeYield;
        _batches = p.ProducedInBatches;
    }

    private void Add(PosProductDto? p)
    {
        if (p is null || _components.Any(c => c.ProductId == p.Id)) return;
        _components.Add(new Component(p.Id, p.Code, p.Name));
        Changed = true;
    }

    /// <summary>Guarda la receta del producto ya guardado.</summary>
    public async Task SaveAsync(Guid productId)
    {
        if (_components.Count > 0)
            await Advanced.SetKitAsync(productId, new KitRequest(
                _components.Select(c => new KitComponentInput(c.ProductId, c.Quantity)).ToList(), _yield, _batches));
        else if (Product?.Kind == ProductType.Kit)
            await Advanced.RemoveKitAsync(productId);
        Changed = false;
    }

    private sealed record Component(Guid ProductId, string Code, string Name)
    {
        public decimal Quantity { get; set; } = 1;
    }
}
