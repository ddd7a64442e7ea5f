using Lanverex.Application.Abstractions;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

/// <summary>
/// Resuelve las sedes, bodegas y cajas a las que una persona puede tocar.
///
/// Vacío, en toda esta capa, no quiere decir «ninguna»: es la casa entera.
///
/// TODAS las asignadas, no cualquiera de ellas: el filtro lleva cada sede
/// asignada, con sus bodegas y sus cajas.
/// </summary>
public sealed class SiteScope
{
    private readonly IDataStore _data;
    /// <summary>
    /// Filters are cached per SiteScope instance and keyed by user id. Assignment changes made
    /// after the first lookup aren't seen by this instance.
    /// </summary>
    private readonly Dictionary<Guid, SiteFilter> _resolved = new();

    public SiteScope(IDataStore data) => _data = data;

    public async Task<IReadOnlyList<Guid>> AllowedBranchesAsync(Actor actor, CancellationToken ct)
        => (await ForAsync(actor, ct)).Branches;

    /// <summary>
    /// Lo que el actor puede tocar, resuelto una sola vez por usuario.
    /// </summary>
    public async Task<SiteFilter> ForAsync(Actor actor, CancellationToken ct)
    {
        if (_resolved.TryGetValue(actor.UserId, out var cached)) return cached;

        var raw = await _data.FirstOrDefaultAsync(
            _data.Query<User>().Where(u => u.Id == actor.UserId).Select(u => u.BranchIds),
            ct);

        SiteFilter site;
        // A missing user row gives null here too, so it is treated like no assignment and gets the
        // whole business, just as a blank value does.
        if (string.IsNullOrWhiteSpace(raw))
        {
            site = SiteFilter.All(_data);
        }
        else
        {
            // For example, "g1,,g2" gives two branch ids. An entry that isn't a Guid makes
            // Guid.Parse throw, and nothing is cached for that user.
            var branches = raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(Guid.Parse).ToList();

            // A branch with no warehouses leaves an empty list, not null. That actor then fails
            // every warehouse check and sees no warehouse rows.
            var inBranch = await _data.ListAsync(
                _data.Query<Warehouse>().Where(
                    w => branches.Contains(w.BranchId)).Select(w => w.Id),
                ct);

            var registers = await _data.ListAsync(
                _data.Query<CashRegister>().Where(
                    r => branches.Contains(r.BranchId)).Select(r => r.Id),
                ct);

            // Warehouses and registers are all those belonging to the assigned branches, so the
            // three lists always agree.
            site = new SiteFilter(_data, branches, inBranch, registers);
        }
        // The assignment both caches the filter and returns it.
        return _resolved[actor.UserId] = site;
    }

    /// <summary>
    /// La lectura de LA VENTA: valida la sede y la caja elegidas antes de
    /// devolver el alcance.
    /// </summary>
    public async Task<SiteFilter> ForSalesAsync(Actor actor, Lanverex.Contracts.SalesScope? chosen, CancellationToken ct)
    {
        // Both choices are checked before returning. The filter returned is still the actor's full
        // scope and is not narrowed to the chosen branch or register.
        if (chosen?.BranchId is { } onlyBranch) await RequireBranchAsync(actor, onlyBranch, ct);
        if (chosen?.RegisterId is { } onlyRegister) await RequireRegisterAsync(actor, onlyRegister, ct);
        return await ForAsync(actor, ct);
    }

    public async Task RequireBranchAsync(Actor actor, Guid branchId, CancellationToken ct)
    {
        var site = await ForAsync(actor, ct);
        if (site.AllowsBranch(branchId)) return;

        var name = await _data.FirstOrDefaultAsync(
            _data.Query<Branch>().Where(b => b.Id == branchId).Select(b => b.Name), ct);
        throw AppException.Forbidden("site.branch_not_allowed",
            $"Usted no está asignado a la sede {name}. Un administrador puede agregarla en Usuarios.");
    }

    public async Task RequireWarehouseAsync(Actor actor, Guid warehouseId, CancellationToken ct)
    {
        var site = await ForAsync(actor, ct);
        if (site.AllowsWarehouse(warehouseId)) return;

        // This is only reached for an out-of-scope id. An id with no warehouse row becomes
        // not-found rather than forbidden.
        var warehouse = await _data.FirstOrDefaultAsync(
                _data.Query<Warehouse>().Where(w => w.Id == warehouseId), ct)
            ?? throw AppException.NotFound("warehouse.not_found", "Bodega no encontrada.");

        var name = await _data.FirstOrDefaultAsync(
            _data.Query<Branch>().Where(b => b.Id == warehouse.BranchId).Select(b => b.Name), ct);

        // El mensaje dice de qué sede es la bodega, que es lo que hace falta para pedirla.
        throw AppException.Forbidden("site.warehouse_not_allowed",
            $"La bodega {warehouse.Name} es de la sede {name ?? ""}, que usted no tiene asignada. Un administrador puede agregarla en Usuarios.");
    }

    public async Task RequireRegisterAsync(Actor actor, Guid registerId, CancellationToken ct)
    {
        var site = await ForAsync(actor, ct);
        // Whole-business actors pass without the register being read, so an unknown id is not
        // reported as not found for them.
        if (site.IsAll) return;

        var register = await _data.FindAsync<CashRegister>(registerId, ct)
            ?? throw AppException.NotFound("cash.register_not_found", "Caja no encontrada.");
        // The check goes by the register's branch. Registers was built from these same branches,
        // so the result matches AllowsRegister.
        if (site.AllowsBranch(register.BranchId)) return;

        var name = await _data.FirstOrDefaultAsync(
            _data.Query<Branch>().Where(b => b.Id == register.BranchId).Select(b => b.Name), ct);
        throw AppException.Forbidden("register.branch_not_allowed",
            $"Usted no está asignado a la sede {name}. Un administrador puede agregarla en Usuarios.");
    }

    /// <summary>
    /// Para lo que es de todo el negocio y no tiene sede propia, y por lo mismo no
    /// se puede filtrar por sede: solo lo ve quien no tiene sedes asignadas.
    /// </summary>
    public async Task RequireWholeBusinessAsync(Actor actor, string what, CancellationToken ct)
    {
        if ((await ForAsync(actor, ct)).IsAll) return;

        throw AppException.Forbidden("site.whole_business",
            $"{what} es de todo el negocio y usted solo tiene asignadas algunas sedes. Lo puede ver un usuario sin sedes asignadas.");
    }
}

/// <summary>
/// El alcance de una persona como DATOS, no como una cuenta suelta en cada vista.
///
/// <c>null</c> en las tres listas quiere decir TODAS las sedes, que es también lo
/// que pasa cuando no hay asignación. Es la misma regla de <see cref="SiteScope"/>.
///
/// Cada método devuelve la consulta FILTRADA por el campo de sede o de bodega de
/// la entidad.
/// </summary>
public sealed class SiteFilter
{
    private readonly IDataStore _data;

    internal SiteFilter(IDataStore data,
        IReadOnlyList<Guid>? branches, IReadOnlyList<Guid>? warehouses, IReadOnlyList<Guid>? registers)
    {
        // Null means the whole business. An empty list means nothing passes.
        _data = data; Branches = branches; Warehouses = warehouses; Registers = registers;
    }

    internal static SiteFilter All(IDataStore data) => new(data, null, null, null);

    public IReadOnlyList<Guid>? Branches { get; }
    public IReadOnlyList<Guid>? Warehouses { get; }
    public IReadOnlyList<Guid>? Registers { get; }

    /// <summary>
    /// No está asignado a ninguna sede, así que lo que tiene es el negocio entero.
    /// </summary>
    public bool IsAll => Branches is null;

    public bool AllowsBranch(Guid branchId)
        => Branches is null || Branches.Contains(branchId);

    public bool AllowsWarehouse(Guid warehouseId)
        => Warehouses is null || Warehouses.Contains(warehouseId);

    /// <summary>Sin bodega solo pasa quien tiene el negocio entero.</summary>
    public bool AllowsWarehouse(Guid? warehouseId)
        => Warehouses is null || (warehouseId is { } id && Warehouses.Contains(id));

    public bool AllowsRegister(Guid registerId)
        => Registers is null || Registers.Contains(registerId);

    public IQueryable<Branch> Of(IQueryable<Branch> q)
        => Branches is null ? q : q.Where(x => Branches.Contains(x.Id));

    public IQueryable<Warehouse> Of(IQueryable<Warehouse> q)
        => Warehouses is null ? q : q.Where(x => Warehouses.Contains(x.Id));

    public IQueryable<CashRegister> Of(IQueryable<CashRegister> q)
        => Registers is null ? q : q.Where(x => Registers.Contains(x.Id));

    public IQueryable<Sale> Of(IQueryable<Sale> q)
        => Branches is null ? q : q.Where(x => Branches.Contains(x.BranchId));

    public IQueryable<CashSession> Of(IQueryable<CashSession> q)
        => Branches is null ? q : q.Where(x => Branches.Contains(x.BranchId));

    public IQueryable<CashReceipt> Of(IQueryable<CashReceipt> q)
        => Branches is null ? q : q.Where(x => Branches.Contains(x.BranchId));

    public IQueryable<Lanverex.Domain.Accounting.JournalLine> Of(
        IQueryable<Lanverex.Domain.Accounting.JournalLine> q)
        => Branches is null ? q
            : q.Where(x => x.BranchId != null && Branches.Contains(x.BranchId.Value));

    public IQueryable<StockLevel> Of(IQueryable<StockLevel> q)
        => Warehouses is null ? q : q.Where(x => Warehouses.Contains(x.WarehouseId));

    public IQueryable<StockMovement> Of(IQueryable<StockMovement> q)
        => Warehouses is null ? q : q.Where(x => Warehouses.Contains(x.WarehouseId));

    public IQueryable<LotStock> Of(IQueryable<LotStock> q)
        => Warehouses is null ? q : q.Where(x => Warehouses.Contains(x.WarehouseId));

    public IQueryable<SerialItem> Of(IQueryable<SerialItem> q)
        => Warehouses is null ? q : q.Where(x => Warehouses.Contains(x.WarehouseId));

    public IQueryable<StockShortage> Of(IQueryable<StockShortage> q)
        => Warehouses is null ? q : q.Where(x => Warehouses.Contains(x.WarehouseId));

    /// <summary>
    /// Entries with no branch are visible only to whole-business actors.
    /// </summary>
    public IQueryable<PurchaseEntry> Of(IQueryable<PurchaseEntry> q)
        => Branches is null ? q : q.Where(x => x.BranchId != null && Branches.Contains(x.BranchId.Value));

    public IQueryable<PurchaseReturn> Of(IQueryable<PurchaseReturn> q)
        => Branches is null ? q : q.Where(x => x.BranchId != null && Branches.Contains(x.BranchId.Value));

    /// <summary>
    /// Orders are scoped by warehouse, while entries and returns are scoped by branch.
    /// </summary>
    public IQueryable<PurchaseOrder> Of(IQueryable<PurchaseOrder> q)
        => Warehouses is null ? q : q.Where(x => Warehouses.Contains(x.WarehouseId));

    /// <summary>
    /// Adjustments with no warehouse are visible only to whole-business actors, the same rule as
    /// the nullable AllowsWarehouse.
    /// </summary>
    public IQueryable<InventoryAdjustment> Of(IQueryable<InventoryAdjustment> q)
        => Warehouses is null ? q : q.Where(x => x.WarehouseId != null && Warehouses.Contains(x.WarehouseId.Value));

    public IQueryable<InventoryVoucher> Of(IQueryable<InventoryVoucher> q)
        => Warehouses is null ? q : q.Where(x => Warehouses.Contains(x.WarehouseId));

    public IQueryable<PhysicalCount> Of(IQueryable<PhysicalCount> q)
        => Warehouses is null ? q : q.Where(x => Warehouses.Contains(x.WarehouseId));

    public IQueryable<ProductionBatch> Of(IQueryable<ProductionBatch> q)
        => Warehouses is null ? q : q.Where(x => Warehouses.Contains(x.WarehouseId));

    /// <summary>
    /// Un traslado entra si sale de una de las bodegas asignadas o llega a una de ellas.
    /// </summary>
    public IQueryable<StockTransfer> Of(IQueryable<StockTransfer> q)
        => Warehouses is null ? q : q.Where(x =>
            Warehouses.Contains(x.FromWarehouseId) || Warehouses.Contains(x.ToWarehouseId));
}
