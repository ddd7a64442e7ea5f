namespace Lanverex.UI.Pos;

// Pulso breve al añadir un producto: la clase alterna entre dos valores
// para que la animación vuelva a dispararse en cada pulsación.
public sealed class AddedPulse
{
    private Guid? _productId;
    private int _tick;

    public void Mark(Guid productId) { _productId = productId; _tick++; }

    /// <summary>
    /// The class alternates with tick parity, so re-adding the same product changes the class and
    /// restarts the animation.
    /// </summary>
    public string TileClass(Guid productId) =>
        _productId == productId ? $"pos-added-{_tick % 2}" : "";

    /// <summary>
    /// Empty until the first Mark.
    /// </summary>
    public string CountClass => _tick == 0 ? "" : $"pos-bump-{_tick % 2}";
}
