namespace Lanverex.Server.Auth;

/// <summary>
/// The groups of permission keys endpoints are gated by.
///
/// The gate is per capability — never a role name. An operational role (a cashier) holds the POS
/// permissions; a custom role can hold an exact subset; the administrator role holds every key.
///
/// Keys are the object.action form shared with the clients (<see cref="Lanverex.Application.Admin.PermissionCatalog" />).
/// </summary>
public static class Access
{
    /// <summary>
    /// Back-office specific keys, kept apart so a wider group can inherit them.
    /// </summary>
    private static readonly string[] BackOffice =
    [
        "products.create",
        "promotions.manage",
        "labels.print",
        "inventory.transfers",
        "inventory.counts",
        "inventory.production",
        "inventory.view",
        "inventory.other-warehouses",
        "purchases.receive",
        "purchases.orders",
        "purchases.suppliers",
        "sales.quotes",
        "sales.orders",
        "sales.layaways",
    ];

    /// <summary>Sells: the cash register only (open, charge, current shift) and the floor.</summary>
    public static readonly string[] Sell = ["sales.create", "tables.operate"];

    /// <summary>
    /// Reference lists: selling, the management keys and every back-office key.
    /// </summary>
    public static readonly string[] Reference =
    [
        "sales.create",
        "tables.operate",
        "catalog.manage",
        "inventory.manage",
        "purchases.manage",
        "customers.manage",
        "reports.view",
        "settings.manage",
        "stores.manage",
        "einvoice.manage",
        "sales.credit",
        "giftcards.manage",
        // The payroll payment in cash picks the register it comes out of.
        "payroll.pay",
        .. BackOffice,
    ];

    /// <summary>
    /// Customer records and the receipts they are identified by.
    /// </summary>
    public static readonly string[] Customers = ["sales.create", "tables.operate", "customers.manage", "sales.credit", "reports.view"];

    /// <summary>
    /// Sales lists beyond the operator's own cashier.
    /// </summary>
    public static readonly string[] SalesRead = ["sales.create", "tables.operate", "sales.void", "sales.credit", "reports.view", "customers.manage", "einvoice.manage"];

    /// <summary>The selling capabilities of a commercial head: quotes, orders and layaways.</summary>
    public static readonly string[] Commercial = ["sales.create", "tables.operate", "sales.credit", "reports.view", "sales.quotes", "sales.orders", "sales.layaways"];

    /// <summary>The stock units: catalogue, transfers, counts, production and the receiving room.</summary>
    public static readonly string[] Stock = ["inventory.manage", "purchases.manage", "catalog.manage", "inventory.view", "inventory.transfers", "inventory.counts", "inventory.production", "purchases.receive", "purchases.orders", "purchases.returns"];

    /// <summary>Serial visibility: the stock units and the sellers.</summary>
    public static readonly string[] Serials = [.. Stock, .. Sell];

    /// <summary>Exports (CSV dumps): the reference lists plus audit, anti-fraud, users and expected cash.</summary>
    public static readonly string[] Export = [.. Reference, "audit.view", "antifraud.view", "users.manage", "cash.view-expected"];

    /// <summary>Physical prints: booklets, proforma facturas, labels and packing lists (the cashiers' printers).</summary>
    public static readonly string[] Print = [.. Sell, "cash.close", "sales.credit", "settings.manage"];

    /// <summary>The receiving room: purchase capture, supplier data and the catalogue it carries.</summary>
    public static readonly string[] Purchasing = ["purchases.manage", "inventory.manage", "purchases.suppliers", "purchases.receive", "purchases.orders"];

    /// <summary>Tax configuration reads.</summary>
    public static readonly string[] EInvoiceRead = ["reports.view", "einvoice.manage", "settings.manage"];

    /// <summary>The floor (branch layout, checks, tickets) belongs to the branch operator and the cashiers who run it.</summary>
    public static readonly string[] Floor = ["tables.operate", "sales.create", "settings.manage"];

    /// <summary>
    /// Kitchen stations and their ticket screens: read by kitchen views, catalogue work,
    /// administration settings and floor devices.
    /// </summary>
    public static readonly string[] Stations = ["kitchen.view", "catalog.manage", "settings.manage", "tables.operate"];
}
