/*
 * Declares the serial or lot tracking mode of a product and the records that use it. These records
 * list tracked products, set a new mode, preview a mode change, and list serials, serial timelines
 * and lots.
 */
namespace Lanverex.Contracts;

/// <summary>
/// None is 0, so an unset ControlledMode is None.
/// </summary>
public enum ControlledMode
{
    None = 0,
    Serial = 1,
    Lot = 2,
}

public sealed record ControlledProduct(Guid ProductId, string ProductName, ControlledMode Mode);

/// <summary>
/// ControlledProduct and ControlledProductDto have identical fields, so converting between them is
/// a field-by-field copy.
/// </summary>
public sealed record ControlledProductDto(Guid ProductId, string ProductName, ControlledMode Mode);

/// <summary>
/// Mode is nullable here, unlike in the records above, so a list item can carry no mode at all.
/// </summary>
public sealed record ControlledProductListItem(Guid Id, string Code, string Name, ControlledMode? Mode);

public sealed record ControlledProductSetRequest(ControlledMode Mode);

public sealed record ControlledProductSetResponse(ControlledProductDto Product);

/// <summary>
/// CurrentMode is nullable while NewMode is required, so a preview can describe a product that has
/// no mode yet.
/// </summary>
public sealed record ControlledProductPreview(
    ControlledMode? CurrentMode,
    ControlledMode NewMode,
    decimal StockInMixedUnits,
    int StockInAffectedLots,
    int SerialsNotInStock,
    int LotsWithoutBatch,
    decimal QuantityBelowReceived,
    int OpenDocumentLines,
    int PriorSaleLines,
    string Summary);

public sealed record SerialsListItem(
    Guid Id,
    string SerialNumber,
    SerialState State,
    Guid? WarehouseId,
    string? WarehouseName,
    DateTimeOffset OccurredAt,
    Guid? DocumentId,
    string DocumentNumber);

public sealed record SerialTimelineEvent(
    DateTimeOffset At,
    string Direction,
    string Movement,
    Guid WarehouseId,
    string? WarehouseName,
    Guid DocumentId,
    string DocumentNumber);

public sealed record SerialTimelineDto(
    Guid ProductId,
    Guid SerialId,
    string SerialNumber,
    SerialState CurrentState,
    IReadOnlyList<SerialTimelineEvent> Events);

public sealed record LotListItem(
    Guid ProductId,
    string? BatchCode,
    DateOnly? ExpirationDate,
    decimal OnHand,
    decimal? Reserved,
    DateTimeOffset? LastReceivedAt,
    DateTimeOffset? LastSoldAt);
