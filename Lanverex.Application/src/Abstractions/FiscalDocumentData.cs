using Lanverex.Domain.Fiscal;

namespace Lanverex.Application.Abstractions;

/// <summary>
/// Everything needed to build one fiscal document; Number is carried alongside Prefix and
/// Consecutive, not derived from them here. ProviderReference is the one the provider gave it
/// when it took the document, if any.
/// </summary>
public sealed record FiscalDocumentData(
    ElectronicDocumentKind Kind,
    string Prefix,
    long Consecutive,
    string Number,
    DateTime IssuedLocal,
    FiscalEnvironment Environment,
    FiscalSeller Issuer,
    FiscalParty Customer,
    IReadOnlyList<FiscalLine> Lines,
    IReadOnlyList<FiscalTax> Taxes,
    IReadOnlyList<FiscalPayment> Payments,
    FiscalTotals Totals,
    FiscalRange Range,
    FiscalReference Reference,
    string Notes,
    bool IsContingency,
    string CashRegister,
    string Cashier,
    bool SendEmail = false,
    string? ProviderReference = null);

/// <summary>
/// Defaults describe a non-company issuer; location codes, trade name and header note stay null
/// unless supplied.
/// </summary>
public sealed record FiscalSeller(
    string Nit,
    int CheckDigit,
    string Name,
    string Address,
    string City,
    string Phone,
    string Email,
    string TaxRegime,
    bool IsCompany = false,
    string Responsibilities = "R-99-PN",
    string Regime = "48",
    string? DepartmentCode = null,
    string? TownCode = null,
    string? PostalCode = null,
    string? TradeName = null,
    string? HeaderNote = null);
