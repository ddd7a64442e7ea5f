/*
 * Tax rate record and its save request, which has every field except Id.
 */
using System;

namespace Lanverex.Contracts;

public sealed record TaxRateDto(Guid Id, string Code, string Name, TaxType Type, decimal Percent, bool IsActive);

public sealed record SaveTaxRateRequest(string Code, string Name, TaxType Type, decimal Percent, bool IsActive);
