namespace Lanverex.Contracts;

// Email used to send the customer's sale and whether it could be saved on an existing customer
public sealed record SaleEmailDto(string? Email, bool Electronic, bool CanSaveToCustomer);

// Request to resend the sale. Email, when indicated.
public sealed record ResendSaleEmailRequest(string? Email, bool SaveToCustomer = false);
