namespace Lanverex.Contracts;

/// <summary>Canal de impresión de un puesto. <see cref="None"/>: puesto sin capacidad de emitir fiscal.
/// <see cref="FreeForm"/>: sin máquina fiscal registrada.</summary>
public enum FiscalChannelKind
{
    /// <summary>
    /// None is 0, so a default channel means the station cannot issue fiscal documents.
    /// </summary>
    None = 0,
    FiscalPrinter = 1,
    DigitalPrinter = 2,
    FreeForm = 3,
}
