namespace Lanverex.Application.Accounting;

/// <summary>Una línea del asiento a nivel de tercero.</summary>
public sealed record LedgerLine(string Account, string ThirdPartyId, string ThirdPartyName, string Detail, decimal Debit, decimal Credit);

/// <summary>Un tercero contable — su NIT y su nombre.</summary>
public sealed record LedgerParty(string Id, string Name);
