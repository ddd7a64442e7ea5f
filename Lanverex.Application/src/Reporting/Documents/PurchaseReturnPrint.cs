using Lanverex.Contracts;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>La devolución a proveedor que se imprime.</summary>
public sealed record PurchaseReturnPrint(PurchaseReturnDto Return, DocumentFrame Frame);
