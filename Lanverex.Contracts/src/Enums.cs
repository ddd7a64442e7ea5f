/*
 * Declares enums for ledger, receipt, manual debt and liability kinds. LedgerKind and
 * ManualDebtKind both use 1 for Receivable and 2 for Payable.
 */
namespace Lanverex.Contracts;

public enum LedgerKind
{
    Receivable = 1,
    Payable = 2,
}

public enum ReceiptKind
{
    CustomerReceipt = 1,
    SupplierPayment = 2,
}

public enum ManualDebtKind
{
    Receivable = 1,
    Payable = 2,
}

public enum LiabilityKind
{
    Vat = 1,
    Inc = 2,
    SourceRetention = 3,
    VatRetention = 4,
    IcaRetention = 5,
    PayrollWithholding = 6,
    Health = 7,
    Pension = 8,
    Arl = 9,
    Parafiscals = 10,
    Salaries = 11,
    Severance = 12,
    SeveranceInterest = 13,
    Premium = 14,
    Vacation = 15,
    AutoRetention = 16,
    Other = 99,
}
