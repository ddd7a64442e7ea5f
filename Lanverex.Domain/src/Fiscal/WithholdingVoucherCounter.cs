namespace Lanverex.Domain.Fiscal;

/// <summary>
/// Contador de consecutivos de <i>un</i> tipo de constancia: cada tipo lleva su propia serie.
/// </summary>
public class WithholdingVoucherCounter
{
    private WithholdingVoucherCounter() { }

    public WithholdingVoucherCounter(WithholdingVoucherKind kind)
    {
        Kind = kind;
        // Each series starts at 1. Take returns the current value and then advances it.
        Next = 1;
    }

    public WithholdingVoucherKind Kind { get; private set; }
    public long Next { get; private set; }

    /// <summary>Reserva y devuelve el siguiente consecutivo de este tipo.</summary>
    public long Take() => Next++;
}
