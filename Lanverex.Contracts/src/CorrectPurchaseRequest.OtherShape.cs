namespace Lanverex.Contracts;

/// <summary>Corrección de una factura de compra — monetaria o documental, un tipo por
/// corrección.</summary>
/// <param name="Type">0=Monetaria, 1=Documental.</param>
/// <param name="Tax1Pct">Nuevo IVA de la compra.</param>
/// <param name="ComponentSide">0=Origen, 1=Destino.</param>
public record CorrectPurchaseRequest(int Type,
    Guid? Supplier, DateOnly? Date, string? RUC, int? SRITypeCode, string? SRISeries,
    string FieldObservations, string Observations, decimal Tax1Pct,
    bool ApplyDifferenceToAggregateCost, int ComponentSide);
