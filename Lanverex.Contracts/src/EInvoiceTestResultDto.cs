namespace Lanverex.Contracts;

// Result of testing the connection with the electronic invoicing provider
public sealed record EInvoiceTestResultDto(bool Ok, string Message);
