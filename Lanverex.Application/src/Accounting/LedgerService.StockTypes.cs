using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Sales;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lanverex.Application.Accounting;

/// <summary>
/// The accounting nucleus: the single journal writer for every financial
/// source in the suite.
/// </summary>
public sealed partial class LedgerService : ILedgerPoster
{
    // --- stock-movement sources --------------------------------------------
    // A transfer moves stock between the company's own warehouses and no value: its movements post nothing.
    public static readonly Lanverex.Domain.Inventory.MovementType[] StockTypes =
    [
        Lanverex.Domain.Inventory.MovementType.Purchase, Lanverex.Domain.Inventory.MovementType.PurchaseReturn,
        Lanverex.Domain.Inventory.MovementType.PurchaseCorrection, Lanverex.Domain.Inventory.MovementType.Sale,
        Lanverex.Domain.Inventory.MovementType.SaleReturn,
        Lanverex.Domain.Inventory.MovementType.AdjustmentIn, Lanverex.Domain.Inventory.MovementType.AdjustmentOut,
        Lanverex.Domain.Inventory.MovementType.PhysicalCount, Lanverex.Domain.Inventory.MovementType.Initial,
        Lanverex.Domain.Inventory.MovementType.VoucherIn, Lanverex.Domain.Inventory.MovementType.VoucherOut,
        Lanverex.Domain.Inventory.MovementType.ProductionUsed, Lanverex.Domain.Inventory.MovementType.ProductionMade,
    ];
}
