/*
 * Customer data records: CustomerDto holds a stored customer with its Id, active flag and consent
 * time, while SaveCustomerRequest leaves those out and allows a null document number and name.
 */
using System;

namespace Lanverex.Contracts
{
    public sealed record CustomerDto(
        Guid Id,
        CustomerDocType DocType,
        string DocumentNumber,
        string Name,
        string? Email,
        string? Phone,
        string? Address,
        bool IsFinalConsumer,
        bool DataConsent,
        DateTime? DataConsentUtc,
        bool IsActive,
        TaxProfileDto? Tax = null);

    public sealed record SaveCustomerRequest(
        CustomerDocType DocType,
        string? DocumentNumber,
        string? Name,
        string? Email,
        string? Phone,
        string? Address,
        bool DataConsent,
        TaxProfileDto? Tax = null);

    /// <summary>
    /// Pairs an optional existing customer with a prefilled save request.
    /// </summary>
    public sealed record CustomerLookupDto(
        CustomerDto? Existing,
        SaveCustomerRequest Suggested);
}
