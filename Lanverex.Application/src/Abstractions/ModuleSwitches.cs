namespace Lanverex.Application.Abstractions;

// Lo que se apaga para todo el cliente, módulo por módulo.
public sealed class ModuleSwitches
{
    /// <summary>
    /// Every switch defaults to false, so each module stays on unless set.
    /// </summary>
    public bool RestaurantOff { get; set; }  // apaga restaurante
    public bool PayrollOff { get; set; }     // apaga nómina
    // Apaga la facturación electrónica.
    public bool EInvoicingOff { get; set; }
}
