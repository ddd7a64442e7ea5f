namespace Lanverex.Contracts;

/// <param name="Flow">In or Out — from the column where the operator types the amount.</param>
/// <param name="Amount">Always positive; Flow carries the sign.</param>
/// <param name="Reason">Free text, required.</param>
/// <param name="AuthorizationId">
/// Set when the movement needs an admin's OK — a recorded sale, the cash drawer's 50.000 COP
/// floor, or an account or branch the cashier may not move on their own.
/// </param>
/// <param name="ConceptId">
/// Which concept this movement was recorded against. The DB rule fills the destination account
/// from the concept this points at; the client sends it so the movement detail can show the
/// concept, and no longer reconstructs it from the account code.
/// </param>
/// <param name="OverdrawAuthorizationId">
/// Cashier operating past their own balance. Their own wallet covers the first 200.000 COP after
/// that - carry the unblocking admin's approval so the overdraft is visible and attributable. The
/// velador's loan physically moves money out of the creator's wallet; carry the loan's id so the
/// outflow is linked to it.
/// </param>
/// <param name="ThirdPartyDocument">
/// The walk-up taxpayer's DIAN document. The settlement flow requires it on a recorded sale grouped
/// under the anonymous 222222222222, and rejects an invalid Colombian check-digit.
/// </param>
/// <param name="ThirdPartyName">The taxpayer's name.</param>
public sealed record CashMovementRequest(
    CashFlow Flow,
    decimal Amount,
    string Reason,
    Guid? AuthorizationId = null,
    Guid? ConceptId = null,
    string? ThirdPartyDocument = null,
    string? ThirdPartyName = null,
    Guid? OverdrawAuthorizationId = null);

/// <summary>
/// One recorded movement as an operator sees it, unlike CashMovementRequest, which is what the
/// client sends to record one. Concept and ThirdParty are text here, where the request carries a
/// ConceptId Guid and separate document and name fields. The trailing parameters all have defaults,
/// so a caller may omit them and get false or null. C# requires optional positional parameters to
/// come after the required ones. A new field therefore needs a default and belongs at the end, or
/// existing positional constructions stop compiling.
/// </summary>
public sealed record CashMovementDto(
    Guid Id,
    CashFlow Flow,
    decimal Amount,
    string Reason,
    string User,
    DateTime OccurredUtc,
    bool Automatic = false,
    CashMovementVoidDto? Void = null,
    // The concept the operator filled at recording. Null on a row recorded before the select
    // became required, and always null on an automatic movement - those carry no concept.
    string? Concept = null,
    // The walk-up taxpayer behind a recorded sale. Null on every other movement.
    string? ThirdParty = null);

/// <summary>One cash-movement concept - what the operator picks in the record-movement panel.</summary>
/// <param name="AccountName">The destination account's name. A concept always has one.</param>
/// <param name="AsksThirdParty">
/// True when recording against it needs a taxpayer; the operator fills two more columns. False
/// for a concept the operator resolves by account code.
/// </param>
public sealed record CashConceptDto(
    Guid Id,
    string Name,
    CashFlow Flow,
    string Account,
    string AccountName,
    bool AsksThirdParty,
    bool IsActive,
    int SortOrder,
    bool ForEmployees = false);

/// <summary>Admin-only. Adds a concept or edits one - the body is the whole record.</summary>
public sealed record SaveCashConceptRequest(
    string Name,
    CashFlow Flow,
    string Account,
    bool AsksThirdParty,
    bool IsActive,
    int SortOrder = 0);
