/*
 * Lists the states a purchase order can be in.
 */
namespace Lanverex.Contracts;

public enum PurchaseOrderState { Pending, Partial, Received, Canceled }
