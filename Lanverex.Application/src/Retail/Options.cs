/*
 * Immutable records holding optional stock details (lot, expiry, serials, cost, sale, transfer,
 * supplier return, time) and a result of unit cost, per-lot costs and serials.
 */
namespace Lanverex.Application.Retail;

/// <summary>
/// Every parameter defaults to null, so callers set only the fields they need.
/// </summary>
public sealed record StockOptions(
    string?              LotNumber         = null,
    DateOnly?            ExpiresOn         = null,
    Guid?                LotId             = null,
    IReadOnlyList<string>? Serials         = null,
    decimal?             LayerCost         = null,
    SerialSaleInfo?      Sale              = null,
    Guid?                TransferToWarehouseId = null,
    ReturnToSupplier?    Return            = null,
    DateTime?            OccurredUtc       = null);

/// <summary>Supplier return: bypassa costo del rotativo, reverse ese costo específico.</summary>
public sealed record ReturnToSupplier(decimal UnitCost, string PurchaseNumber);

public sealed record SerialSaleInfo(Guid SaleId, string SaleNumber, Guid CustomerId, DateOnly SoldOn);

/// <summary>
/// Each Lots entry pairs a unit cost with a nullable lot id, so an entry may have no lot.
/// </summary>
public sealed record StockResult(
    decimal UnitCost,
    IReadOnlyList<(Guid? LotId, decimal UnitCost)> Lots,
    IReadOnlyList<string> Serials);
