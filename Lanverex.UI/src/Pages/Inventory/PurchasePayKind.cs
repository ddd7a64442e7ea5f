namespace Lanverex.UI.Pages.Inventory;

/// <summary>How a part of a purchase is paid: at once by a means, on credit, or from a supplier advance.</summary>
public enum PurchasePayKind { Cash, Card, Transfer, Credit, Advance }
