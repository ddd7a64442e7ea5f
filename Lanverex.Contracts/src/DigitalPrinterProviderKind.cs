namespace Lanverex.Contracts;

/// <summary>Proveedor de impresora digital.</summary>
public enum DigitalPrinterProviderKind
{
    /// <summary>
    /// These are the same numbers as FiscalPrinterModel's Simulated and TheFactoryHka, but it is a
    /// separate enum.
    /// </summary>
    Simulator = 1,
    TheFactoryHka = 2
}
