namespace Lanverex.Contracts;

public sealed record InvoiceHeaderDto(string Key, string Value, string Kind); // Kind: "text" or "logo" (Value = URL/data-URL)
