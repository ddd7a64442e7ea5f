namespace Lanverex.Application.Abstractions;

/// <summary>Resultado de intentar la factura digital.</summary>
public enum DigitalOutcome
{
    /// <summary>Emitida y aceptada.</summary>
    Issued = 1,

    /// <summary>Nowbit la rechazó (no reintentar).</summary>
    Rejected = 2,

    /// <summary>Fallo de transporte (reintentable).</summary>
    Unreachable = 3,
}
