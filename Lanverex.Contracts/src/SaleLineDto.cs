/*
 * Immutable sale line record holding product, quantity, pricing, tax and return figures, plus
 * which serials can still be returned.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Lanverex.Contracts;

public sealed record SaleLineDto(int LineNo, Guid ProductId, string Code, string Name, string Unit, decimal Quantity, decimal UnitPrice, decimal Gross, decimal Discount, decimal Base, decimal Tax, decimal Total, string TaxCode, decimal TaxPercent, decimal Returned, IReadOnlyList<string> Serials = null, decimal Factor = 1, string Note = null, bool IsCourtesy = false, decimal LiquorTax = 0, IReadOnlyList<string> ReturnedSerials = null)
{
    /// <summary>
    /// Serials minus ReturnedSerials, with null lists treated as empty. Except also drops
    /// duplicates, so [A,A,B] minus [B] gives [A]. Left out of JSON.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> ReturnableSerials => (Serials ?? Array.Empty<string>()).Except(ReturnedSerials ?? Array.Empty<string>()).ToList();
}
