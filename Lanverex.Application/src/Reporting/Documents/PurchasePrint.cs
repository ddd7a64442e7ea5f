using Lanverex.Contracts;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// Payload for the purchase-order document, combining the
/// purchase with its document frame.
/// </summary>
public sealed record PurchasePrint(PurchaseDto Purchase, DocumentFrame Frame);
