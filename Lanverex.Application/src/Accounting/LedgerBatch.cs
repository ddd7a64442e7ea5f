using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Accounting;

namespace Lanverex.Application.Accounting;

/// <summary>Everything a use case committed in one operation, ready to actuate.</summary>
public sealed class LedgerBatch
{
    /// <summary>
    /// Every list defaults to an empty array, so a use case sets only the lists it filled and
    /// IsEmpty can read Count on the rest. An explicit null assigned through init is not replaced
    /// and would make IsEmpty throw.
    /// </summary>
    public IReadOnlyList<Sale> Sales { get; init; } = Array.Empty<Sale>();
    public IReadOnlyList<PurchaseEntry> Purchases { get; init; } = Array.Empty<PurchaseEntry>();
    public IReadOnlyList<PurchaseReturn> Returns { get; init; } = Array.Empty<PurchaseReturn>();
    public IReadOnlyList<PurchaseCorrection> Corrections { get; init; } = Array.Empty<PurchaseCorrection>();
    public IReadOnlyList<CashSession> ClosedSessions { get; init; } = Array.Empty<CashSession>();
    public IReadOnlyList<CashReceipt> Receipts { get; init; } = Array.Empty<CashReceipt>();
    public IReadOnlyList<SupplierPayment> SupplierPayments { get; init; } = Array.Empty<SupplierPayment>();
    public IReadOnlyList<ManualDebt> ManualDebts { get; init; } = Array.Empty<ManualDebt>();
    public IReadOnlyList<CashMovement> CashMovements { get; init; } = Array.Empty<CashMovement>();
    public IReadOnlyList<CashMovementVoid> CashMovementVoids { get; init; } = Array.Empty<CashMovementVoid>();
    public IReadOnlyList<DocumentVoid> DocumentVoids { get; init; } = Array.Empty<DocumentVoid>();

    /// <summary>Layaways cancelled (plan invalidated) by this operation.</summary>
    public IReadOnlyList<Layaway> CancelledLayaways { get; init; } = Array.Empty<Layaway>();
    /// <summary>Gift cards issued by this operation.</summary>
    public IReadOnlyList<GiftCard> GiftCards { get; init; } = Array.Empty<GiftCard>();
    /// <summary>Gift-card balance redemptions consumed by the operation's sales.</summary>
    public IReadOnlyList<GiftCardMovement> GiftCardMovements { get; init; } = Array.Empty<GiftCardMovement>();
    /// <summary>Gift cards voided (deactivated) by this operation.</summary>
    public IReadOnlyList<GiftCard> DeactivatedCards { get; init; } = Array.Empty<GiftCard>();
    /// <summary>Stock movements recorded (or voided) by this operation.</summary>
    public IReadOnlyList<StockMovement> StockMovements { get; init; } = Array.Empty<StockMovement>();
    /// <summary>Inventory adjustments registered by this operation.</summary>
    public IReadOnlyList<InventoryAdjustment> Adjustments { get; init; } = Array.Empty<InventoryAdjustment>();
    /// <summary>Header-only transfer vouchers registered by this operation.</summary>
    public IReadOnlyList<InventoryVoucher> Vouchers { get; init; } = Array.Empty<InventoryVoucher>();
    /// <summary>Production/assembly batches registered by this operation.</summary>
    public IReadOnlyList<ProductionBatch> Productions { get; init; } = Array.Empty<ProductionBatch>();
    /// <summary>Payroll periods registered by this operation.</summary>
    public IReadOnlyList<PayrollRun> PayrollRuns { get; init; } = Array.Empty<PayrollRun>();
    /// <summary>Payroll periods voided by this operation.</summary>
    public IReadOnlyList<PayrollRun> VoidedPayrollRuns { get; init; } = Array.Empty<PayrollRun>();
    /// <summary>Payroll payments registered by this operation.</summary>
    public IReadOnlyList<PayrollPayment> PayrollPayments { get; init; } = Array.Empty<PayrollPayment>();
    /// <summary>Payroll payments voided by this operation.</summary>
    public IReadOnlyList<PayrollPayment> VoidedPayrollPayments { get; init; } = Array.Empty<PayrollPayment>();
    /// <summary>Customer advances issued by this operation.</summary>
    public IReadOnlyList<Advance> Advances { get; init; } = Array.Empty<Advance>();
    /// <summary>Advance allocations recorded by this operation.</summary>
    public IReadOnlyList<AdvanceApplication> AdvanceApplications { get; init; } = Array.Empty<AdvanceApplication>();
    /// <summary>Sales re-assigned to a customer with the advances they consumed.</summary>
    public IReadOnlyList<Sale> ReassignedSales { get; init; } = Array.Empty<Sale>();
    /// <summary>Customer loyalty-points movements recorded by this operation.</summary>
    public IReadOnlyList<LoyaltyMovement> LoyaltyMovements { get; init; } = Array.Empty<LoyaltyMovement>();
    /// <summary>Manual treasury documents registered by this operation.</summary>
    public IReadOnlyList<TreasuryDocument> TreasuryDocuments { get; init; } = Array.Empty<TreasuryDocument>();
    /// <summary>Treasury documents voided by this operation.</summary>
    public IReadOnlyList<TreasuryDocument> VoidedTreasuryDocuments { get; init; } = Array.Empty<TreasuryDocument>();

    /// <summary>
    /// True only when every counted list has zero entries; one item in any of them makes the batch
    /// non-empty. GiftCardMovements, Adjustments, Vouchers and Productions are not part of the sum,
    /// so a batch holding only those still reports empty. A list added to the class counts toward
    /// IsEmpty only once it is added to this sum. For example, a batch with two Sales and nothing
    /// else sums to 2 and is not empty, while one with three StockMovements and nothing else sums
    /// to 3 and is not empty either.
    /// </summary>
    public bool IsEmpty => Sales.Count + Purchases.Count + Returns.Count + Corrections.Count
                         + ClosedSessions.Count + Receipts.Count + SupplierPayments.Count + ManualDebts.Count
                         + CashMovements.Count + CashMovementVoids.Count + DocumentVoids.Count
                         + CancelledLayaways.Count + GiftCards.Count + DeactivatedCards.Count + StockMovements.Count
                         + PayrollRuns.Count + VoidedPayrollRuns.Count + PayrollPayments.Count
                         + VoidedPayrollPayments.Count + Advances.Count + AdvanceApplications.Count
                         + ReassignedSales.Count + LoyaltyMovements.Count
                         + TreasuryDocuments.Count + VoidedTreasuryDocuments.Count == 0;
}
