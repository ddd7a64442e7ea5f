/*
 * Pairs a quote with its print frame and flags quotes of type Order.
 */
using Lanverex.Contracts;

namespace Lanverex.Application.Reporting.Documents;

public sealed record QuotePrint(QuoteDto Quote, DocumentFrame Frame)
{
    public bool IsOrder => Quote.Type == QuoteType.Order;
}
