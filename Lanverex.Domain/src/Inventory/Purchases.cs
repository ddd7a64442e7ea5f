using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Tax is stored next to TaxPercent and Amount; nothing here recomputes or checks it.
/// </summary>
public sealed record PurchaseCharge(string Description, decimal Amount, decimal TaxPercent, decimal Tax, bool AddToCost);

/// <summary>Una retención de la compra — el rastro legal de haberla practicado.</summary>
public sealed record PurchaseRetention(Guid ConceptId, string Name, int Kind, decimal RatePercent,
    decimal Base, decimal Amount);
