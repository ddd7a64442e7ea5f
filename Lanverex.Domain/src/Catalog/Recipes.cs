using Lanverex.Domain.Common;

namespace Lanverex.Domain.Catalog;

/// <summary>
/// What a preparation is made of, resolved down to goods you stock.
///
/// A preparation is a product whose components are other products. A component can
/// itself be a preparation, which is why all of this is a walk rather than a single lookup.
/// </summary>
public static class Recipes
{
    /// <summary>The deepest a recipe may nest.</summary>
    public const int MaxDepth = 5;

    /// <summary>Every stocked product the product is made of, with how many units of it
    /// go into ONE unit of the product.</summary>
    public static IReadOnlyDictionary<Guid, decimal> Explode(Product product, Func<Guid, Product?> find)
    {
        var result = new Dictionary<Guid, decimal>();
        // A part reached along several paths has its quantities summed. For example, 2 through one
        // sub-recipe plus 1 directly gives 3.
        Walk(product, 1m, 0, find, (part, qty) => result[part.Id] = result.GetValueOrDefault(part.Id) + qty);
        return result;
    }

    /// <summary>What making one unit of the product costs in parts - the cost of each part
    /// times what it takes. A product that is not a kit costs its own cost.</summary>
    public static decimal TheoreticalCost(Product product, Func<Guid, Product?> find)
    {
        if (product.Kind != ProductKind.Kit)
            return product.Cost;

        decimal total = 0;
        Walk(product, 1m, 0, find, (part, qty) => total += part.Cost * qty);
        // Rounded to four decimals once at the end rather than per part, so small part costs are
        // not lost.
        return decimal.Round(total, 4);
    }

    /// <summary>Refuses a recipe the explosion could not terminate on - a product that
    /// (eventually) contains itself - and one nested too deep.</summary>
    public static void EnsureValid(Guid productId, IEnumerable<Guid> componentIds, Func<Guid, Product?> find)
    {
        foreach (var componentId in componentIds)
            Check(componentId, 1);

        void Check(Guid componentId, int depth)
        {
            if (componentId == productId)
                throw new DomainException("recipe.cycle", "La receta se contiene a sí misma a través de una preparación.");

            if (depth > MaxDepth)
                throw new DomainException("recipe.depth", $"Las preparaciones no pueden anidarse más de {MaxDepth} niveles.");

            var component = find(componentId);
            // Unknown components and non-kits end this branch; only kits are descended into.
            if (component is { Kind: ProductKind.Kit })
                foreach (var nested in component.Components)
                    Check(nested.ComponentId, depth + 1);
        }
    }

    private static void Walk(Product product, decimal quantity, int depth, Func<Guid, Product?> find,
        Action<Product, decimal> leaf)
    {
        // This bounds the recursion even for a recipe that never went through EnsureValid, so a
        // cycle throws instead of recursing forever.
        if (depth > MaxDepth)
            throw new DomainException("recipe.depth", $"Las preparaciones no pueden anidarse más de {MaxDepth} niveles.");

        foreach (var component in product.Components)
        {
            var part = find(component.ComponentId);
            // A component whose product is not found is skipped, so it adds neither quantity nor
            // cost.
            if (part is null) continue;

            // Quantities multiply down the levels. If PerUnit gives 2 for a sub-recipe and 3 for
            // its part, the part counts 6 per unit.
            var part_quantity = quantity * product.PerUnit(component);
            if (part.Kind == ProductKind.Kit)
                Walk(part, part_quantity, depth + 1, find, leaf);
            else
                leaf(part, part_quantity);
        }
    }
}
