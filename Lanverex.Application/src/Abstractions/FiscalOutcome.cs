namespace Lanverex.Application.Abstractions;

/// <summary>
/// Resultado reducido a lo que la venta necesita. <see cref="Unreachable"/>
/// distingue el fallo de transporte (reintentable, deja Pending) del rechazo
/// del SRI (definitivo, marca Rejected).
/// </summary>
public enum FiscalOutcome
{
    /// <summary>
    /// Values start at 1, so a default zero matches no outcome.
    /// </summary>
    Accepted = 1,
    Received = 2,
    Rejected = 3,
    Unreachable = 4,
}
