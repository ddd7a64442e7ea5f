/*
 * Declares the request record for saving a user and a static class of string constants. Each
 * constant is a dotted key such as "sales.void", made of an area, a dot and an action. The two
 * types share no state and call nothing, so they serve only as shapes and values for other code.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Pin is the only nullable field, so a save may carry no PIN. RoleIds and BranchIds are lists of
/// ids. A LoginMethod of zero is Pin.
/// </summary>
public sealed record SaveUserRequest(string Name, string? Pin, IReadOnlyList<Guid> RoleIds, IReadOnlyList<Guid> BranchIds, bool IsActive, UserLoginMethod LoginMethod);

/// <summary>
/// Every value is a const string, so the compiler copies it into each assembly that references it.
/// A changed value takes effect there only after those assemblies are rebuilt. All the values
/// differ from one another.
/// </summary>
public static class Perm
{
    public const string UsersManage = "users.manage";
    public const string RolesManage = "roles.manage";
    public const string SettingsManage = "settings.manage";
    public const string AuditView = "audit.view";
    public const string AntifraudView = "antifraud.view";
    public const string BackupRun = "backup.run";
    public const string DataReset = "data.reset";
    public const string TrainingManage = "training.manage";
    public const string SellersManage = "sellers.manage";
    public const string TreasuryManage = "treasury.manage";
    public const string RatesEdit = "rates.edit";
    public const string CatalogManage = "catalog.manage";
    public const string InventoryManage = "inventory.manage";
    public const string CustomersManage = "customers.manage";
    public const string ReportsView = "reports.view";
    public const string AccountingExport = "accounting.export";

    /// <summary>
    /// Most keys from here on name a single action within an area. For example,
    /// "sales.price-change" and "sales.price-raise" are two distinct strings, and a string
    /// comparison treats them as unrelated.
    /// </summary>
    public const string SalesCreate = "sales.create";
    public const string SalesVoid = "sales.void";
    public const string SalesDiscount = "sales.discount";
    public const string SalesPriceChange = "sales.price-change";
    public const string DrawerOpenNoSale = "drawer.open-no-sale";
    public const string CashClose = "cash.close";
    public const string CashMovements = "cash.movements";
    public const string CashOverExpected = "cash.over-expected";
    public const string CashReportX = "cash.report-x";
    public const string CashViewExpected = "cash.view-expected";
    public const string SalesRemoveLine = "sales.remove-line";
    public const string SalesClear = "sales.clear";
    public const string SalesReduceQuantity = "sales.reduce-quantity";
    public const string SalesPriceRaise = "sales.price-raise";
    public const string SalesReprint = "sales.reprint";
    public const string SalesHold = "sales.hold";
    public const string SalesQuotes = "sales.quotes";
    public const string SalesOrders = "sales.orders";
    public const string SalesLayaways = "sales.layaways";
    public const string PurchasesReceive = "purchases.receive";
    public const string PurchasesOrders = "purchases.orders";
    public const string PurchasesSuppliers = "purchases.suppliers";
    public const string PurchasesReturns = "purchases.returns";
    public const string ProductsCreate = "products.create";
    public const string PromotionsManage = "promotions.manage";
    public const string LabelsPrint = "labels.print";
    public const string InventoryTransfers = "inventory.transfers";
    public const string InventoryCounts = "inventory.counts";
    public const string InventoryProduction = "inventory.production";
    public const string InventoryView = "inventory.view";
    public const string InventoryOtherWarehouses = "inventory.other-warehouses";
    /// <summary>
    /// InventoryReceive and PurchasesReceive hold different strings, "inventory.receive" and
    /// "purchases.receive", so neither matches the other.
    /// </summary>
    public const string InventoryReceive = "inventory.receive";
    public const string SalesCredit = "sales.credit";
    public const string GiftCardsManage = "giftcards.manage";
    public const string StoresManage = "stores.manage";
    public const string PurchasesManage = "purchases.manage";
    public const string EInvoiceChoose = "einvoice.choose";
    public const string EInvoiceManage = "einvoice.manage";
    public const string TablesOperate = "tables.operate";
    public const string KitchenView = "kitchen.view";
    /// <summary>
    /// The constant is named Courtesy, but its key sits under the sales area as "sales.courtesy".
    /// </summary>
    public const string Courtesy = "sales.courtesy";
    public const string TablesVoidSent = "tables.void-sent";
    public const string TablesTransfer = "tables.transfer";
    public const string WaitersManage = "waiters.manage";
    public const string PayrollEmployees = "payroll.employees";
    public const string PayrollRun = "payroll.run";
    public const string PayrollPay = "payroll.pay";
    public const string PayrollSettings = "payroll.settings";
    public const string RemoteAccess = "remote.access";
    public const string IntegrationsManage = "integrations.manage";
}
