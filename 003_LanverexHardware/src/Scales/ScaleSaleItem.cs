namespace Lanverex.Hardware.Scales;

/// <summary>
/// Un artículo de un registro HV, con los campos tal como vienen. En un artículo pesado
/// <paramref name="WeightGrams"/> es el peso en gramos y <paramref name="WeightCents"/> el importe;
/// en uno por unidad el primero es el importe y el segundo la cantidad.
/// </summary>
public sealed record ScaleSaleItem(
    int Item,
    string Plu,
    decimal UnitPrice,
    long WeightGrams,
    long WeightCents,
    bool ByUnit)
{
    /// <summary>Importe del artículo, en las mismas unidades que el total del tiquete.</summary>
    public decimal Amount => ByUnit ? WeightGrams : WeightCents;

    /// <summary>Kilos vendidos; en un artículo por unidad, las unidades.</summary>
    public decimal WeightKg => ByUnit ? WeightCents : WeightGrams / 1000m;

    /// <summary>El importe es precio × peso, con una unidad de tolerancia por redondeo.</summary>
    public bool IsConsistent => Math.Abs(UnitPrice * WeightKg - Amount) <= 1m;
}
