/*
 * Holds one sale payment: method, amounts, optional card details and optional foreign-currency
 * figures.
 */
namespace Lanverex.Contracts;
/// <summary>
/// Trailing parameters default to no foreign currency, zero foreign amounts and a rate of 1, so
/// local payments can omit them.
/// </summary>
public sealed record SalePaymentDto(
    PayMethod Method, decimal Amount, decimal Tendered, decimal Change,
    string? CardBrand, string? CardLast4, string? ApprovalCode,
    string? MethodName = null, string? Reference = null,
    string? Currency = null, decimal ForeignAmount = 0m,
    decimal ForeignTendered = 0m, decimal Rate = 1m,
    string? ChangeCurrency = null, decimal ChangeForeign = 0m);
