namespace Lanverex.UI.Shared;

/// <summary>
/// Items staged for a purchase: product, name, unit, quantity and unit cost.
/// </summary>
public sealed class ReorderBasket
{
    /// <summary>
    /// A plain mutable list: the same product can be staged twice, and callers share this one
    /// instance.
    /// </summary>
    public List<(Guid Product, string Name, string Unit, decimal Quantity, decimal UnitCost)> Items { get; } = new();
}
