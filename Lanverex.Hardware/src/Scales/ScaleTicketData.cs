namespace Lanverex.Hardware.Scales;

/// <summary>Venta unida a partir de sus partes.</summary>
public sealed record ScaleTicketData(
    string Key,
    string Number,
    DateTime SaleTime,
    decimal Total,
    IReadOnlyList<ScaleSaleItem> Items,
    string Raw,
    IReadOnlyList<string> Warnings,
    bool Complete);
