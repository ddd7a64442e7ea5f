namespace Lanverex.Domain.Catalog;

/// <summary>One line of a kit's recipe: which product goes into it and how much.</summary>
public class KitComponent
{
    private KitComponent()
    {
    }

    /// <summary>
    /// Quantity is stored as given, with no sign or zero check in this constructor.
    /// </summary>
    internal KitComponent(Guid kitId, Guid componentId, decimal quantity)
    {
        KitId = kitId;
        ComponentId = componentId;
        Quantity = quantity;
    }

    public Guid KitId { get; private set; }
    public Guid ComponentId { get; private set; }
    public decimal Quantity { get; private set; }
}
