namespace Lanverex.Contracts;

/// <summary>Client (POS) request to file a devolución off an existing purchase (ADR-0024).</summary>
/// <remarks>
/// Carve-out: proposed=true against a SAUTE zone purchase queues a pending proposal;
/// everything else aplica. <c>&lt;No ST&gt;</c> (mod_purchase.js:1018) is modeled as Lines=[] with a Notes lead-in and Kind=Return.
/// <c>SupplierCreditNote</c> is null when no active ST is bound to the supplier (optgroup A only); the server re-validates the window gate.
/// Settlement=Account is the credit-only return (client caption "Amortizar deuda del recibo"; API key unchanged for compatibility — see <c>docs/adr/0024-ERP_075-payables-returns.md</c>).
/// </remarks>
public sealed record CreatePurchaseReturnRequest(
    Guid                              PurchaseId,
    ReturnReason                      Reason,
    string?                           Notes,
    string?                           SupplierCreditNote,
    ReturnSettlement                  Settlement,
    IReadOnlyList<PurchaseReturnLineInput> Lines,
    Guid?                             RegisterId      = null,
    string?                           Reference       = null,
    Guid?                             AuthorizationId = null,
    ReturnKind                        Kind            = ReturnKind.Return);
