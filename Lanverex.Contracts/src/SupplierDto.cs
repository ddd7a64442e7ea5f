/*
 * Supplier shapes: one record carrying Id and Balance, and a save request sharing all its other
 * fields.
 */
namespace Lanverex.Contracts;

public sealed record SupplierDto(
    Guid Id,
    string Name,
    string? TaxId,
    string? ContactName,
    string? Phone,
    string? Email,
    string? Address,
    bool IsActive,
    int CreditDays = 0,
    decimal Balance = 0m,
    CustomerDocType DocType = CustomerDocType.Nit,
    TaxProfileDto? Tax = null,
    IReadOnlyList<Guid>? RetentionIds = null);

/// <summary>
/// Omitted optional arguments give zero credit days, Nit document type, and a null tax profile and
/// retention list.
/// </summary>
public sealed record SaveSupplierRequest(
    string Name,
    string? TaxId,
    string? ContactName,
    string? Phone,
    string? Email,
    string? Address,
    bool IsActive,
    int CreditDays = 0,
    CustomerDocType DocType = CustomerDocType.Nit,
    TaxProfileDto? Tax = null,
    IReadOnlyList<Guid>? RetentionIds = null);
