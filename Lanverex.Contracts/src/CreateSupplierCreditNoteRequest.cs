namespace Lanverex.Contracts;

/// <summary>Client (POS) request to file a supplier credit note (ADR-0024).</summary>
/// <remarks>
/// Base HT + TaxPercent; 16% IVA is the documented default fill, not a hard-code.
/// SupplierCreditNote is null when no active <c>source=supplier</c> ST is bound to the supplier (optgroup A only); the server re-validates the window gate.
/// Reimbursement is unreachable and rejected with the canonical <c>CODE_INVALID</c> (ES-MX) message.
/// AuthorizationId is the quoted PurchaseRequestId when concept=additional-discount (request path); otherwise the bound AuthorizationCode.
/// </remarks>
public sealed record CreateSupplierCreditNoteRequest(
    Guid                SupplierId,
    Guid?               PurchaseId,
    CreditConcept       Concept,
    string?             Notes,
    string?             SupplierCreditNote,
    decimal             Base,
    decimal             TaxPercent,
    ReturnSettlement    Settlement      = ReturnSettlement.Account,
    Guid?               RegisterId      = null,
    string?             Reference       = null,
    Guid?               AuthorizationId = null);
