namespace Lanverex.Application.Accounting;

/// <summary>Las cuatro entidades de seguridad social del titular.</summary>
public sealed record PayrollParties(LedgerParty Health, LedgerParty Pension, LedgerParty Arl, LedgerParty FamilyFund);
