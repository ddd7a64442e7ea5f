namespace Lanverex.Hardware.Scales;

/// <summary>Codigo de barras de etiqueta para la SAT: tipo de codigo y departamento.</summary>
public sealed record SatBarcode(int Type, int Department, string Description);
