namespace Lanverex.UI.Shared;

/// <summary>
/// Items staged for a purchase: product, code, name, quantity and unit cost.
/// </summary>
public sealed class ReorderBasket
{
    /// <summary>
    /// A plain mutable list: the same product can be staged twice, and callers share this one
    /// instance.
    /// </summary>
    public List<(Guid Id, string Code, string Name, decimal Quantity, decimal UnitCost)> Items { get; } = new();
}
