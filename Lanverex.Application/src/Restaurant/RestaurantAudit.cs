namespace Lanverex.Application.Restaurant;

/// <summary>
/// What the restaurant writes to the audit log, gathered here so a report and the restaurant agree on one spelling.
/// </summary>
public static class RestaurantAudit
{
	/// <summary>An item is voided from a tab.</summary>
	public const string ItemVoided = "restaurant.item_voided";

	/// <summary>An item is given away.</summary>
	public const string Courtesy = "restaurant.courtesy";

	/// <summary>Items moved between two tabs.</summary>
	public const string ItemsMoved = "restaurant.items_moved";

	/// <summary>A whole order cancelled.</summary>
	public const string OrderCancelled = "restaurant.order_cancelled";

	/// <summary>A product marked as sold out.</summary>
	public const string SoldOut = "restaurant.sold_out";

	/// <summary>An order dispatched.</summary>
	public const string Dispatched = "restaurant.dispatched";

	/// <summary>
	/// An item taken off a tab in the ordinary path. It is not <see cref="ItemVoided"/>.
	/// </summary>
	public const string ItemRemoved = "restaurant.item_removed";

	/// <summary>Part of a line's quantity taken back.</summary>
	public const string QuantityReduced = "restaurant.quantity_reduced";

	/// <summary>
	/// A pre-bill printed for a tab.
	/// </summary>
	public const string PreBill = "restaurant.prebill";
}
