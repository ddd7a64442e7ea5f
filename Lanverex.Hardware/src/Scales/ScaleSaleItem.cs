namespace Lanverex.Hardware.Scales;

/// <summary>
/// Artículo de un registro HV: importe en las unidades del total del tiquete y cantidad en gramos,
/// o en unidades cuando <paramref name="ByUnit"/>.
/// </summary>
public sealed record ScaleSaleItem(int Position, string Plu, decimal UnitPrice, long Amount, long Quantity, bool ByUnit)
{
    /// <summary>Kilos del artículo; por unidad, la cantidad de unidades.</summary>
    public decimal WeightKg => ByUnit ? Quantity : Quantity / 1000m;

    /// <summary>El importe es precio × peso, a la unidad del importe.</summary>
    public bool IsConsistent => Math.Abs(UnitPrice * WeightKg - Amount) < 1m;
}
