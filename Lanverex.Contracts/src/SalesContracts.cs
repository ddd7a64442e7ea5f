using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Lines is a count, not the line items themselves.
/// </summary>
public sealed record SaveHeldDocumentRequest(HeldDocumentKind Kind, string Title, string Summary, decimal Total, int Lines, string Payload);

public sealed record NextNumberDto(string Number);

/// <summary>
/// UnitPrice and DiscountPercent are optional, so a line built from product and quantity alone
/// carries no price and zero discount.
/// </summary>
public sealed record QuoteSheetLine(Guid ProductId, decimal Quantity, decimal? UnitPrice = null, decimal DiscountPercent = 0m);

// Total-level discount (percent on the whole) + optional held draft id.
public sealed record SaveQuoteSheetRequest(QuoteType Type, Guid CustomerId, DateOnly? ValidUntil, string? Notes, IReadOnlyList<QuoteSheetLine> Lines, decimal TotalDiscountPercent = 0m, Guid? HeldId = null);

// Price and tax percent of one product for a customer.
public sealed record CustomerPriceDto(Guid ProductId, decimal Price, decimal TaxPercent);
