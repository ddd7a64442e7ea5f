namespace Lanverex.Contracts;

// Request to renumber an electronic document.
public sealed record RenumberEInvoiceRequest(long? Number);
