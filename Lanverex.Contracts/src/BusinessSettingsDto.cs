/*
 * Carries a business's identity, tax, contact and receipt-printing settings as one immutable
 * record whose later parameters fall back to defaults.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Only the first thirteen parameters are required; callers may omit the rest, leaving MaxHeldSales
/// at zero, HasLogo false and the nullable strings null.
/// </summary>
public sealed record BusinessSettingsDto(
    string Name,
    string TaxId,
    string CountryCode,
    string TimeZoneId,
    string? Address,
    string? City,
    string? Phone,
    string Email,
    string TaxRegime,
    string? TicketHeader,
    string? TicketFooter,
    bool ShowTaxBreakdown,
    int PaperWidthMm,
    bool IsCompany = false,
    string VatRegime = "48",
    string Responsibilities = "R-99-PN",
    string? DepartmentCode = null,
    string? TownCode = null,
    string? PostalCode = null,
    string? TradeName = null,
    string? TaxNote = null,
    int MaxHeldSales = 0,
    bool HasLogo = false,
    string? LogoVersion = null);
