namespace Lanverex.Application.Retail;

/// <summary>
/// Action names the store writes to the audit log and the loss prevention report reads back, kept in one place so both
/// use the same spelling.
/// </summary>
public static class RetailAudit
{
	/// <summary>
	/// Entries already stored keep the old spelling, so renaming a value here makes the loss
	/// prevention report miss them.
	/// </summary>
	public const string Discount = "sales.discount";
	public const string PriceChange = "sales.price_change";
	public const string SaleReturn = "sales.return";
	/// <summary>
	/// Kept apart from DrawerOpened so openings without a sale count on their own.
	/// </summary>
	public const string DrawerNoSale = "drawer.open_no_sale";
	public const string DrawerOpened = "drawer.opened";
	public const string CashOpened = "cash.opened";
	public const string CashClosed = "cash.closed";
	public const string CashMovement = "cash.movement";
	public const string CashMovementVoided = "cash.movement_voided";
	/// <summary>
	/// catalog.price_changed, not sales.price_change; the two must not be merged.
	/// </summary>
	public const string CatalogPriceChanged = "catalog.price_changed";
	public const string InventoryAdjusted = "inventory.adjusted";

	/// <summary>A customer's personal data suppressed.</summary>
	public const string CustomerDataSuppressed = "customers.data_suppressed";

	/// <summary>A line taken off a sale still being rung.</summary>
	public const string LineRemoved = "sales.line_removed";

	/// <summary>A draft sale cancelled.</summary>
	public const string DraftCancelled = "sales.draft_cancelled";

	/// <summary>A quantity rung back without taking the line off.</summary>
	public const string QuantityReduced = "sales.quantity_reduced";

	/// <summary>A sale put aside for later.</summary>
	public const string Held = "sales.held";

	/// <summary>A receipt printed again.</summary>
	public const string Reprinted = "sales.reprinted";
}
