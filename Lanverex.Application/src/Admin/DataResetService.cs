using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;

namespace Lanverex.Application.Admin;

/// <summary>
/// Selective data reset: the owner picks groups of business records and everything else stays.
///
/// Shape of the work, deliberately:
///   - <em>Nothing is promised until it's done.</em> The owner gets a backup first
///     (<see cref="IBackupService.RunAsync"/>), and if that fails, <em>nothing is deleted</em>.
///   - <em>The dependency closure is enforced here, not in the UI.</em>
///     Selecting productos forces you to also delete ventas, compras, and the stock-zeroing — because every
///     one of those records names a product. The UI can't be the only guard: see <see cref="WithRequired"/>.
///   - <em>The delete and its audit row run as one unit</em> through the transaction runner.
///
/// Requires <c>data.reset</c>: there is no single permission that wipes more than this, and no warning dialog is
/// a substitute for the privilege.
/// </summary>
public sealed class DataResetService
{
    /// <summary>What the owner must type to confirm. Exact match (case-insensitive, trimmed) — no fuzzy matching:
    /// the word being <em>meant</em> is the whole point.</summary>
    public const string ConfirmWord = "VACIAR";

    /// <summary>This many wrong PINs within <see cref="FailureWindow"/> → throttled before even consulting the password hasher.</summary>
    private const int MaxFailures = 5;
    /// <summary>
    /// Only denials newer than now minus 15 minutes count, so the block lifts by itself as old ones
    /// age out.
    /// </summary>
    private static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The group's title as the catalogue has it, so the UI never hard-codes a name the server has already renamed.
    /// </summary>
    public static string Title(DataResetGroup group) => Catalog.First(g => g.Group == group).Title;

    /// <summary>
    /// The closure the UI uses to tick the boxes <em>for</em> the owner, so the checkbox arithmetic and the server
    /// can't drift apart. <see cref="ResetAsync"/> calls it again regardless.
    /// </summary>
    public static IReadOnlySet<DataResetGroup> WithRequired(IEnumerable<DataResetGroup> groups)
    {
        HashSet<DataResetGroup> closed = [];
        // Requirements are followed transitively. Products gives {Products, Sales, Buys,
        // StockZero}, and Accounting gives {Accounting, Sales, Buys, StockZero, Payroll}.
        Stack<DataResetGroup> frontier = new(groups);
        while (frontier.TryPop(out DataResetGroup g))
        {
            // Undefined values (an int cast to the enum) are dropped here, before Catalog.First
            // would throw on them. A failed Add means the group was already visited, so duplicates
            // and any cycle in Requires end here.
            if (!Enum.IsDefined(g) || !closed.Add(g)) continue;
            foreach (DataResetGroup required in Catalog.First(c => c.Group == g).Requires)
                frontier.Push(required);
        }
        // Empty or all-undefined input yields an empty set, which ResetAsync rejects with
        // reset.no_groups.
        return closed;
    }

    // ─── the catalogue ────────────────────────────────────────────────────────
    //
    // One row per group, and nothing else: the descriptions are written for the owner rather than transliterated
    // from table names, and the Requires column is the whole dependency story. Order is the order the groups
    // appear on screen: sales first, because that's the one people reach for.
    private sealed record GroupInfo(DataResetGroup Group, string Title, string Description, string RecordsLabel, DataResetGroup[] Requires);

    /// <summary>
    /// Every defined DataResetGroup needs exactly one row here; Title and WithRequired use First
    /// and throw for a missing group.
    /// </summary>
    private static readonly GroupInfo[] Catalog =
    [
        new(DataResetGroup.Sales, "Ventas y caja",
            "Ventas y devoluciones con sus pagos, ventas en espera, cotizaciones, pedidos y apartados; turnos, arqueos y movimientos de caja; pedidos, comandas y reservas del restaurante; tiquetes de balanza; tarjetas regalo, puntos y usos de cupones; la cartera de los clientes (créditos, abonos, deudas y anticipos) y la factura electrónica de pruebas. Las existencias quedan como están.",
            "ventas", []),

        new(DataResetGroup.Purchases, "Compras",
            "Compras y sus correcciones, órdenes de compra, devoluciones a proveedores, cuentas por pagar, pagos y anticipos a proveedores. Las existencias y el costo de los productos quedan como están.",
            "compras", []),

        new(DataResetGroup.InventoryZero, "Inventario: cantidades en cero",
            "Deja todas las existencias en cero y borra el kardex, lotes, seriales, ajustes, conteos, traslados, ingresos, egresos y producción. Los productos, sus precios y su costo se conservan.",
            "productos con existencias", []),

        new(DataResetGroup.Products, "Inventario: borrar productos",
            "Borra los productos con sus códigos de barras, presentaciones, kits, recetas, precios y reglas de precio. Se conservan las categorías, marcas, unidades e impuestos. Arrastra ventas, compras y cantidades en cero, porque todo eso nombra productos.",
            "productos", [DataResetGroup.Sales, DataResetGroup.Purchases, DataResetGroup.InventoryZero]),

        new(DataResetGroup.Customers, "Clientes",
            "Borra los clientes, menos el Consumidor final. Las solicitudes de datos personales se conservan. Arrastra ventas y caja.", "clientes", [DataResetGroup.Sales]),

        new(DataResetGroup.Suppliers, "Proveedores",
            "Borra los proveedores. Arrastra las compras.", "proveedores", [DataResetGroup.Purchases]),

        new(DataResetGroup.Payroll, "Nómina",
            "Liquidaciones, pagos de nómina, novedades, marcaciones de asistencia, anticipos a empleados y la nómina electrónica de pruebas. Los empleados se conservan.",
            "liquidaciones", []),

        new(DataResetGroup.Employees, "Empleados",
            "Borra los empleados con sus préstamos y conceptos fijos. Los usuarios para ingresar se conservan. Arrastra la nómina.", "empleados", [DataResetGroup.Payroll]),

        new(DataResetGroup.Accounting, "Contabilidad",
            "Borra todos los comprobantes contables y los cierres de periodo. Arrastra ventas, compras, cantidades en cero y nómina, para que ningún documento quede sin su asiento.",
            "comprobantes", [DataResetGroup.Sales, DataResetGroup.Purchases, DataResetGroup.InventoryZero, DataResetGroup.Payroll]),
    ];

    private readonly IDataResetStore store;
    private readonly IBackupService backup;
    private readonly ITransactionRunner transactions;
    private readonly IUserRepository users;
    private readonly IPasswordHasher hasher;
    private readonly IAuditLog audit;
    private readonly IUnitOfWork uow;
    private readonly IOwnerNotifier owner;
    private readonly IClock clock;

    public DataResetService(IDataResetStore store, IBackupService backup, ITransactionRunner transactions, IUserRepository users, IPasswordHasher hasher, IAuditLog audit, IUnitOfWork uow, IOwnerNotifier owner, IClock clock)
    {
        this.store = store;
        this.backup = backup;
        this.transactions = transactions;
        this.users = users;
        this.hasher = hasher;
        this.audit = audit;
        this.uow = uow;
        this.owner = owner;
        this.clock = clock;
    }

    public async Task<DataResetOverviewDto> OverviewAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("data.reset");
        IReadOnlyDictionary<DataResetGroup, long> counts = await this.store.CountAsync(ct);
        var (invoices, payroll) = (await this.store.ProductionInvoicesAsync(ct), await this.store.ProductionPayrollAsync(ct));
        var groups = Catalog.Select(g => new DataResetGroupDto(
            g.Group, g.Title, g.Description, g.Requires,
            counts.GetValueOrDefault(g.Group), g.RecordsLabel,
            BlockedReason(g.Group, invoices, payroll)))
            .ToList();
        // Open sessions are reported so the screen can warn ahead of time; ResetAsync checks them
        // again.
        return new DataResetOverviewDto(groups, await this.store.OpenSessionsAsync(ct), ConfirmWord);
    }

    public async Task<DataResetResultDto> ResetAsync(Actor actor, DataResetRequest request, CancellationToken ct = default)
    {
        actor.Require("data.reset");
        // The client's selection is never trusted as already closed, and a null Groups list is
        // treated as empty.
        IReadOnlySet<DataResetGroup> selected = WithRequired(request.Groups ?? []);
        if (selected.Count == 0) throw Invalid("reset.no_groups", "Marque al menos un grupo para vaciar.");
        // A null word trims to null and fails the comparison, so it is refused like a wrong word.
        if (!string.Equals(request.ConfirmWord?.Trim(), ConfirmWord, StringComparison.OrdinalIgnoreCase))
            throw Invalid("reset.word", "Escriba " + ConfirmWord + " para confirmar.");

        // One timestamp serves the throttle window, both audit rows, the store reset and the
        // result, so they all agree.
        DateTime now = this.clock.UtcNow;

        // Throttled *before* the password is consulted: a rogue session that found a signed-in owner would
        // otherwise get an unlimited PIN-guessing loop against the one irreversible operation in the product.
        if (await this.audit.CountSinceAsync("data.reset_denied", actor.UserId, now - FailureWindow, ct) >= MaxFailures)
            throw new AppException(AppErrorKind.TooManyRequests, "reset.throttled", "Demasiados intentos con el PIN equivocado. Espere unos minutos.");

        global::Lanverex.Domain.Users.User? me = await this.users.GetAsync(actor.UserId, ct);
        // An unknown user or an empty PIN is audited as a denial too, so it counts toward the
        // throttle like a wrong PIN.
        if (me is null || string.IsNullOrEmpty(request.Pin) || !this.hasher.Verify(request.Pin, me.PinHash))
        {
            this.audit.Add(new AuditEntry(now, "data.reset_denied", actor.UserId, null, actor.Terminal,
                "grupos=" + Titles(selected)));
            await this.uow.SaveChangesAsync(ct);   // the failed attempt is recorded before refusing
            throw AppException.Forbidden("reset.pin", "El PIN no es correcto. Escriba su propio PIN.");
        }

        // A shift is live money in a drawer: clearing sales out from under an open session would leave its arqueo
        // counting tickets that no longer exist. Close the tills and confirm again.
        int openSessions = await this.store.OpenSessionsAsync(ct);
        // This runs after the PIN, so a caller without the right PIN learns nothing about open
        // tills.
        if (openSessions > 0)
            throw AppException.Conflict("reset.open_sessions",
                "Hay " + openSessions + (openSessions == 1 ? " turno de caja abierto" : " turnos de caja abiertos") + ". Cierre todas las cajas y vuelva a intentarlo.");

        (int invoices, int payroll) = (await this.store.ProductionInvoicesAsync(ct), await this.store.ProductionPayrollAsync(ct));
        // The closure is checked, not just the ticked boxes: ticking Customers also pulls in
        // Sales. Order() makes the reported group the lowest enum value, every time.
        foreach (DataResetGroup g in selected.Order())
        {
            string? why = BlockedReason(g, invoices, payroll);
            if (why is not null) throw AppException.Conflict("reset.blocked", "No se puede vaciar «" + Title(g) + "»: " + why);
        }

        // The backup before the reset cannot be best-effort: no backup, no reset.
        global::Lanverex.Contracts.BackupResultDto backup = await this.backup.RunAsync("antes-de-vaciar", ct);
        // A reported success without a file path is still treated as failure, and nothing has been
        // deleted yet at this point.
        if (!backup.Success || backup.FilePath is null)
            throw AppException.Conflict("reset.backup_failed",
                "No se vació nada porque el respaldo previo falló: " + (backup.Error ?? "error desconocido") + ". Revise el espacio en disco o la carpeta de respaldos.");
        // Only the file name goes into the audit, the notification and the result.
        string backupFile = Path.GetFileName(backup.FilePath);

        // The delete, the audit row and the save: all one unit.
        IReadOnlyDictionary<string, long> deleted = await this.transactions.RunAsync(async () =>
        {
            // The audit row is added inside the same unit as the delete, so it is saved with it or
            // not at all.
            IReadOnlyDictionary<string, long> result = await this.store.ResetAsync(selected, actor.UserId, now, ct);
            // Zero counts are left out. {"ventas": 1234, "compras": 0} becomes "ventas 1,234",
            // with separators from the current culture.
            string summary = string.Join(", ", result.Where(r => r.Value > 0).Select(r => r.Key + " " + r.Value.ToString("N0")));
            string detail = "grupos=" + Titles(selected) + "; borrado=" + (summary.Length == 0 ? "nada" : summary) + "; respaldo=" + backupFile;
            this.audit.Add(new AuditEntry(now, "data.reset", actor.UserId, null, actor.Terminal,
                detail.Length > 1000 ? detail[..1000] : detail));
            await this.uow.SaveChangesAsync(ct);
            return result;
        }, ct);

        // The reset is already committed here, so a failed notification must not turn it into an
        // error. Only cancellation propagates.
        try { await this.owner.NotifyAsync("Se vaciaron datos del negocio",
            actor.DisplayName + " vació: " + Titles(selected) + ". Antes se guardó el respaldo " + backupFile + ".", ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }

        // Groups come back in enum order, the closure included, not in request order.
        return new DataResetResultDto(selected.Order().ToList(), deleted, backupFile, now);
    }

    /// <summary>
    /// Why this group can't be emptied right now, or <c>null</c> if it can. The production-DIAN check is here:
    /// deleting a venta or a nómina once its XML went upstream would orphan the only legal proof of the charge.
    /// It's a count of documents already sent, not a "was the setting ever on" flag.
    /// </summary>
    private static string? BlockedReason(DataResetGroup group, int productionInvoices, int productionPayroll) => group switch
    {
        DataResetGroup.Sales or DataResetGroup.Products or DataResetGroup.Customers or DataResetGroup.Accounting when productionInvoices > 0 =>
            "hay " + productionInvoices.ToString("N0") + (productionInvoices == 1 ? " documento electrónico enviado" : " documentos electrónicos enviados") + " a la DIAN en producción. Esos documentos no se pueden borrar.",
        DataResetGroup.Payroll or DataResetGroup.Employees or DataResetGroup.Accounting when productionPayroll > 0 =>
            "hay " + productionPayroll.ToString("N0") + (productionPayroll == 1 ? " nómina electrónica enviada" : " nóminas electrónicas enviadas") + " a la DIAN en producción. Esas nóminas no se pueden borrar.",
        _ => null
    };

    /// <summary>
    /// Sorted so the audit text is the same whatever order the groups were picked in.
    /// </summary>
    private static string Titles(IEnumerable<DataResetGroup> groups) =>
        string.Join(", ", groups.Order().Select(Title));

    private static AppException Invalid(string code, string message) => new(AppErrorKind.Validation, code, message);
}
