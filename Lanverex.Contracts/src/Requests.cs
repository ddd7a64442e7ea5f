using System;

namespace Lanverex.Contracts;

// Identification of the buyer of a converted invoice
public sealed record EInvoiceCustomerInput(
    CustomerDocType DocType, string? Document,
    string Name, string? Email, string? Phone, string? Address);

// Converts a sale (ticket) into a sequenced invoice, with optional customer data
public sealed record ConvertToInvoiceRequest(
    Guid? CustomerId, EInvoiceCustomerInput? Customer);
