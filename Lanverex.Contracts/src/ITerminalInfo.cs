namespace Lanverex.Contracts;

/// <summary>
/// Lo que sabe cada dispositivo de sí mismo.
/// </summary>
public interface ITerminalInfo
{
    /// <summary>Quién es.</summary>
    string TerminalName { get; }

    /// <summary>
    /// Without overrides, the members below report OrderTaker as false and RememberOrderTaker keeps
    /// nothing.
    /// </summary>
    string Platform { get; }

    /// <summary>
    /// Si esta instalación es de las que toman los pedidos.
    /// </summary>
    public bool OrderTaker => false;

    /// <summary>
    /// Recordado donde lo hizo la instalación, si hay dónde.
    /// </summary>
    public void RememberOrderTaker(bool orderTaker)
    {
    }
}
