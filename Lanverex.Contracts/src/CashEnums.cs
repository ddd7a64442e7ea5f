/*
 * Enums for bank account kind, savings or checking, and cash flow direction.
 */
namespace Lanverex.Contracts;

public enum BankAccountKind
{
    Savings = 1,
    Checking = 2
}

public enum CashFlow
{
    In = 1,
    Out = 2
}
