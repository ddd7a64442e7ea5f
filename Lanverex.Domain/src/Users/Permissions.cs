namespace Lanverex.Domain.Users;

/// <summary>
/// Las claves de permiso que el sistema conoce. Un rol solo guarda claves; quien pide una
/// autorización de supervisor tiene que nombrar una de estas.
/// </summary>
public static class Permissions
{
    public const string GiftCardsManage = "giftcards.manage";

    public static IReadOnlyList<string> All { get; } =
    [
        "sales.create", "sales.hold", "sales.remove-line", "sales.reduce-quantity", "sales.clear",
        "sales.discount", "sales.price-change", "sales.price-raise", "sales.reprint", "sales.void",
        "einvoice.choose",
        "cash.close", "cash.movements", "cash.over-expected", "cash.report-x", "cash.view-expected",
        "drawer.open-no-sale",
        "tables.operate", "tables.void-sent", "tables.transfer", "sales.courtesy", "kitchen.view",
        "products.create", "catalog.manage", "labels.print", "inventory.manage", "inventory.transfers",
        "inventory.receive", "inventory.counts", "inventory.production", "inventory.view",
        "inventory.other-warehouses",
        "purchases.receive", "purchases.orders", "purchases.returns", "purchases.suppliers", "purchases.manage",
        "customers.manage", "sales.quotes", "sales.orders", "sales.layaways", "sales.credit",
        GiftCardsManage, "waiters.manage", "sellers.manage", "promotions.manage",
        "reports.view", "accounting.export", "rates.edit", "treasury.manage",
        "payroll.employees", "payroll.run", "payroll.pay", "payroll.settings",
        "settings.manage", "stores.manage", "einvoice.manage", "backup.run", "data.reset", "training.manage",
        "users.manage", "roles.manage", "remote.access", "integrations.manage", "audit.view", "antifraud.view",
    ];

    /// <summary>
    /// Las acciones que, sin el permiso, la caja hace solo con el PIN o la huella de un supervisor y
    /// que quedan en la bitácora.
    /// </summary>
    public static IReadOnlySet<string> Sensitive { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "sales.hold", "sales.remove-line", "sales.reduce-quantity", "sales.clear", "sales.price-change",
        "sales.price-raise", "sales.reprint", "sales.void", "cash.movements", "cash.over-expected",
        "drawer.open-no-sale", "tables.void-sent", "tables.transfer", "sales.courtesy", "antifraud.view",
    };

    private static readonly HashSet<string> Known = new(All, StringComparer.Ordinal);

    public static bool IsKnown(string? permission) => permission is not null && Known.Contains(permission);
}

/// <summary>
/// Los roles de fábrica que crea la configuración inicial: el administrador lo puede todo, el
/// supervisor lleva la caja y autoriza, el cajero vende.
/// </summary>
public static class SystemRoles
{
    public const string Administrator = "Administrador";
    public const string Supervisor = "Supervisor";
    public const string Cashier = "Cajero";

    private static readonly string[] CashierPermissions =
    [
        "sales.create", "sales.discount", "einvoice.choose", "cash.close", "cash.movements", "cash.report-x",
        "tables.operate", "kitchen.view", "inventory.receive", "customers.manage",
    ];

    private static readonly string[] SupervisorPermissions =
    [
        .. CashierPermissions,
        "sales.hold", "sales.remove-line", "sales.reduce-quantity", "sales.clear", "sales.price-change",
        "sales.price-raise", "sales.reprint", "sales.void", "cash.over-expected", "cash.view-expected",
        "drawer.open-no-sale", "tables.void-sent", "tables.transfer", "sales.courtesy",
        "sales.quotes", "sales.orders", "sales.layaways", "waiters.manage", "sellers.manage", "reports.view",
    ];

    public static IReadOnlyList<(string Name, IReadOnlyList<string> Permissions)> Defaults { get; } =
    [
        (Administrator, Permissions.All),
        (Supervisor, SupervisorPermissions),
        (Cashier, CashierPermissions),
    ];

    public static IReadOnlyDictionary<string, decimal> DefaultMaxDiscount { get; } = new Dictionary<string, decimal>
    {
        [Administrator] = 100m,
        [Supervisor] = 30m,
        [Cashier] = 10m,
    };
}
