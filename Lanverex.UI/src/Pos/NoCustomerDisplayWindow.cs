using Lanverex.Contracts;

namespace Lanverex.UI.Pos;

// Caja sin ventana propia para el visor del cliente.
public sealed class NoCustomerDisplayWindow : ICustomerDisplayWindow
{
    public bool IsAvailable => false;
    /// <summary>
    /// Always throws; callers check IsAvailable first.
    /// </summary>
    public void Open(Guid registerId) =>
        throw new NotSupportedException("Esta caja no abre ventanas propias.");
}
