/*
 * Records describing a ledger account and the requests to create or update one.
 */
namespace Lanverex.Contracts;

public sealed record LedgerAccountDto(string Code, string Name, AccountNatureType Nature, int Level, bool AllowsPosting, bool IsActive, bool RequiresThirdParty, bool IsSystem, Guid Id);
/// <summary>
/// Omitting RequiresThirdParty makes it false.
/// </summary>
public sealed record CreateLedgerAccountRequest(string Code, string Name, bool RequiresThirdParty = false);
public sealed record UpdateLedgerAccountRequest(string Name, bool IsActive, bool RequiresThirdParty);
