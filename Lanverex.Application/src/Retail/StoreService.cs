/*
 * Keeps the configuration of branches, their warehouses and cash registers, price lists with
 * per-product and per-presentation prices, and payment methods with their currency and image
 * files. Every write method checks the actor's permission first, then validates against the data
 * store and changes or adds tracked entities. It adds an audit entry where the method has one, and
 * commits everything with one SaveChangesAsync call. Most writes answer by re-running the matching
 * list query and picking the saved row, so the result has the same counts and names as the
 * collection. A validation exception thrown before the commit leaves the store unchanged, even
 * when an entity was already modified in memory.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>Maintenance of the stores and cash registers (Configuración › Sedes y cajas).
/// Stock and cash derive from branch+warehouse and branch+register respectively, so
/// branches, warehouses, registers, price lists and payment methods are all edited here.</summary>
public sealed class StoreService(IDataStore data, IUnitOfWork uow, IAuditLog audit, IClock clock, IFileVault files, IModuleGate modules, ReferenceData reference)
{
    /// <summary>
    /// The data store and unit of work work as a pair: Query, Add and Remove only stage changes,
    /// and nothing is persisted until _uow.SaveChangesAsync runs at the end of a write method.
    /// </summary>
    private readonly IDataStore _data = data;
    private readonly IUnitOfWork _uow = uow;
    private readonly IAuditLog _audit = audit;
    private readonly IClock _clock = clock;
    private readonly IFileVault _files = files;
    private readonly IModuleGate _modules = modules;
    private readonly ReferenceData _reference = reference;

    // ---------------------------------------------------------------- branches
    public async Task<IReadOnlyList<BranchDto>> GetBranchesAsync(CancellationToken ct = default)
    {
        // Soft-deleted branches are hidden, and the default branch sorts first with the rest by
        // name. Inactive branches are still listed.
        var branches = await _data.ListAsync(_data.Query<Branch>().Where(b => b.DeletedUtc == null).OrderByDescending(b => b.IsDefault).ThenBy(b => b.Name), ct);
        // All price lists are loaded, inactive ones too, so a branch pointing at an inactive list
        // still shows that list's name.
        var lists = (await _data.ListAsync(_data.Query<PriceList>(), ct)).ToDictionary(l => l.Id, l => l.Name);
        // Registers and warehouses are loaded once and counted per branch in memory, rather than
        // by one query per branch. Soft-deleted rows are not counted.
        var registers = await _data.ListAsync(_data.Query<CashRegister>().Where(r => r.DeletedUtc == null), ct);
        var warehouses = await _data.ListAsync(_data.Query<Warehouse>().Where(w => w.DeletedUtc == null), ct);
        // The price list name is null both when the branch has no list and when its list id
        // matches no loaded list.
        return branches.Select(b => new BranchDto(b.Id, b.Code, b.Name, b.Address, b.Phone, b.IsDefault, b.IsActive,
            b.PriceListId, b.PriceListId is { } lid ? lists.GetValueOrDefault(lid) : null,
            registers.Count(r => r.BranchId == b.Id),
            warehouses.Count(w => w.BranchId == b.Id),
            b.SalePrefix, b.SaleNextNumber, b.ReturnPrefix, b.ReturnNextNumber)).ToList();
    }

    /// <summary>
    /// The steps run in this order: code uniqueness, price list scope, license or emptiness checks,
    /// field update, numbering, audit and commit. Any throw before the commit discards the
    /// in-memory edits.
    /// </summary>
    public async Task<BranchDto> SaveBranchAsync(Actor actor, Guid? id, SaveBranchRequest r, CancellationToken ct = default)
    {
        actor.Require("stores.manage");
        // The code is trimmed and upper-cased before the uniqueness check, so " b01 " and "B01"
        // collide. Entity methods receive the raw r.Code.
        var code = r.Code.Trim().ToUpperInvariant();
        // For a new branch id is null, so every live branch with the code counts. Soft-deleted
        // branches don't block reusing a code.
        if (await _data.AnyAsync(_data.Query<Branch>().Where(b => b.Code == code && b.Id != id && b.DeletedUtc == null), ct))
            throw AppException.Conflict("branch.code_taken", $"Ya existe una sucursal con el código {code}.");

        // Only a list bound to a branch other than the one being saved is refused. A list with no
        // BranchId is shared by all branches and passes.
        if (r.PriceListId is { } listId)
        {
            var chosen = await _data.FirstOrDefaultAsync(_data.Query<PriceList>().Where(l => l.Id == listId), ct);
            if (chosen is not null && chosen.BranchId is { } listBranch && listBranch != id)
                throw new AppException(AppErrorKind.Validation, "branch.price_list_other", $"La lista {chosen.Name} es de otra sede. Elija una lista de esta sede o de todas las sedes.");
        }

        Branch branch;
        if (id is null)
        {
            // Only active new branches take a license slot. A branch created inactive is not
            // counted against the cap.
            if (r.IsActive) await RequireSiteAsync(null, ct);
            // The constructor always makes a non-default branch, and Update then applies the
            // fields the constructor does not take.
            branch = new Branch(r.Code, r.Name, isDefault: false);
            branch.Update(r.Code, r.Name, r.Address, r.Phone, r.PriceListId, r.IsActive);
            // The branch and its default warehouse are added together, so both are committed by
            // the same SaveChangesAsync.
            _data.Add(branch);
            // Each branch owns at least one warehouse.
            _data.Add(new Warehouse($"Bodega {branch.Name}", branch.Id, isDefault: true));
        }
        else
        {
            branch = await _data.FirstOrDefaultAsync(_data.Query<Branch>().Where(b => b.Id == id), ct)
                     ?? throw AppException.NotFound("branch.not_found", "Sucursal no encontrada.");
            // Turning a site back on is what spends permission; refuse if that would exceed it.
            if (r.IsActive && !branch.IsActive) await RequireSiteAsync(branch.Id, ct);
            // Turning a site off is refused while it holds stock, an open shift or pending
            // transfers.
            if (!r.IsActive && branch.IsActive) await RequireBranchEmptyAsync(branch.Id, ct);
            // Update runs after the activation checks, so a refused activation or deactivation
            // never changes the loaded entity.
            branch.Update(r.Code, r.Name, r.Address, r.Phone, r.PriceListId, r.IsActive);
        }
        // Da igual si la sede es nueva o se edita: ahí se define desde qué número arranca la sede.
        await SetNumberingAsync(branch, r, ct);

        // The audit entry uses branch.Code and branch.Name after Update, so it records the saved
        // values.
        _audit.Add(new AuditEntry(_clock.UtcNow, "stores.branch_saved",
            userId: actor.UserId, terminal: actor.Terminal, details: $"{branch.Code} {branch.Name}"));
        await _uow.SaveChangesAsync(ct);
        // The branch is looked up in the full list so its register and warehouse counts and its
        // price list name come back filled in.
        return (await GetBranchesAsync(ct)).First(b => b.Id == branch.Id);
    }

    /// <summary>Plan check: refuse when the license has no free site for another active one.</summary>
    private async Task RequireSiteAsync(Guid? exceptId, CancellationToken ct)
    {
        // A null AllowedSites means the license has no cap on sites, and the check ends at once.
        var allowed = _modules.AllowedSites;
        if (allowed is null) return; // no cap on sites
        // The branch being reactivated is left out of the count. Example: AllowedSites 2 with two
        // other active branches gives open = 2, and 2 >= 2 refuses.
        var open = await _data.CountAsync(_data.Query<Branch>()
            .Where(b => b.IsActive && b.Id != exceptId && b.DeletedUtc == null), ct);
        // The single-site case gets its own message. For larger caps the message states both the
        // cap and the current count.
        if (open >= allowed)
            throw AppException.Conflict("branch.site_limit", allowed == 1
                ? "La licencia es para 1 sede. Para abrir otra, pida a su proveedor ampliar la licencia."
                : $"La licencia es para {allowed} sedes y ya hay {open} activas. Para abrir otra, pida a su proveedor ampliar la licencia.");
    }

    /// <summary>Each branch may own its prefixes, so two branches can never produce the same
    /// document number. Checked against the other branches' prefixes and the document series.</summary>
    private async Task SetNumberingAsync(Branch branch, SaveBranchRequest r, CancellationToken ct)
    {
        // The entity applies the requested prefixes and next numbers first. HasOwnNumbering then
        // decides whether anything needs checking.
        branch.SetNumbering(r.SalePrefix, r.SaleNextNumber, r.ReturnPrefix, r.ReturnNextNumber);
        if (!branch.HasOwnNumbering) return;

        // When HasOwnNumbering is true, both prefixes are treated as set on this branch. On other
        // branches, both prefixes are read wherever the sale prefix is set.
        var prefixes = new[] { branch.SalePrefix!, branch.ReturnPrefix! };
        var others = (await _data.ListAsync(_data.Query<Branch>().Where(b => b.Id != branch.Id && b.SalePrefix != null), ct))
            .SelectMany(b => new[] { b.SalePrefix!, b.ReturnPrefix! });
        // Prefixes of every document series are reserved as well, so a branch prefix can't overlap
        // a series prefix.
        var reserved = others.Concat((await _data.ListAsync(_data.Query<DocumentSeries>(), ct)).Select(s => s.Prefix)).ToHashSet();
        // The sale prefix is checked before the return prefix, and the first one found in the
        // reserved set is named in the error.
        if (prefixes.FirstOrDefault(reserved.Contains) is { } taken)
            throw AppException.Conflict("branch.prefix_taken", $"El prefijo {taken} ya lo usa otra sede u otro documento. Elija otro.");

        // The next sale or return number must not have been used already.
        var nextSale = branch.SalePrefix + branch.SaleNextNumber;
        // Numbers are formed by concatenation. For example, prefix "B1" with next number 120 gives
        // "B1120", and that string is compared with Sale.Number.
        var nextReturn = branch.ReturnPrefix + branch.ReturnNextNumber;
        // Returns are looked up in the same Sale table by Number, so one query covers both the
        // next sale number and the next return number.
        if (await _data.AnyAsync(_data.Query<Sale>().Where(s => s.Number == nextSale || s.Number == nextReturn), ct))
            throw AppException.Conflict("branch.number_used", "Ese siguiente número ya se usó en una venta o devolución. Ponga uno mayor.");
    }

    /// <summary>Refuse to deactivate a branch that still holds stock, an open register or a
    /// pending transfer: stock has to move first, and deactivating with a shift open strands it.</summary>
    private async Task RequireBranchEmptyAsync(Guid branchId, CancellationToken ct)
    {
        // This stays an IQueryable and is composed into the later queries as a subquery. It takes
        // every warehouse of the branch, with no active or deleted filter.
        var warehouses = _data.Query<Warehouse>().Where(w => w.BranchId == branchId).Select(w => w.Id);
        // Any non-zero quantity counts, negative ones included. The join only fetches a warehouse
        // name to show in the message.
        var withStock = await _data.FirstOrDefaultAsync(_data.Query<StockLevel>()
            .Where(s => warehouses.Contains(s.WarehouseId) && s.Quantity != 0)
            .Join(_data.Query<Warehouse>(), s => s.WarehouseId, w => w.Id, (s, w) => w.Name), ct);
        if (withStock is not null)
            throw AppException.Conflict("branch.has_stock", $"La sede tiene existencias en {withStock}. Traslade primero la mercancía a otra sede, o déjela en 0, y luego desactívela.");

        // All registers of the branch are included, and any open session on one of them blocks
        // deactivation.
        var registers = _data.Query<CashRegister>().Where(r => r.BranchId == branchId).Select(r => r.Id);
        if (await _data.AnyAsync(_data.Query<CashSession>()
            .Where(s => registers.Contains(s.RegisterId) && s.Status == CashSessionStatus.Open), ct))
            throw AppException.Conflict("branch.open_session", "La sede tiene un turno de caja abierto. Ciérrelo y luego desactívela.");

        // A transfer still in transit blocks deactivation whether the branch's warehouse is the
        // source or the destination.
        if (await _data.AnyAsync(_data.Query<StockTransfer>()
            .Where(t => t.Status == TransferStatus.InTransit
                     && (warehouses.Contains(t.FromWarehouseId) || warehouses.Contains(t.ToWarehouseId))), ct))
            throw AppException.Conflict("branch.transfer_pending", "La sede tiene traslados sin cerrar. Recíbalos o anúlelos y luego desactívela.");
    }

    // --------------------------------------------------------------- warehouses
    public async Task<IReadOnlyList<WarehouseDto>> GetWarehousesAsync(CancellationToken ct = default)
    {
        // All branches, deleted ones included, are loaded so every warehouse can still resolve its
        // branch name.
        var allBranches = await _data.ListAsync(_data.Query<Branch>(), ct);
        var branches = allBranches.ToDictionary(b => b.Id, b => b.Name);
        // The default branch's id drives the first sort key. It is null if no branch is marked
        // default.
        var principal = allBranches.FirstOrDefault(b => b.IsDefault)?.Id;
        var warehouses = await _data.ListAsync(_data.Query<Warehouse>().Where(w => w.DeletedUtc == null)
            .OrderBy(w => w.Name), ct);
        // Sort order: warehouses of the default branch first, then by branch name, the sale
        // (default) warehouse first within each branch, then by name. A missing branch shows as an
        // empty name.
        return warehouses.OrderByDescending(w => w.BranchId == principal).ThenBy(w => branches.GetValueOrDefault(w.BranchId))
            .ThenByDescending(w => w.IsDefault).ThenBy(w => w.Name)
            .Select(w => new WarehouseDto(w.Id, w.Name, w.BranchId, branches.GetValueOrDefault(w.BranchId, ""), w.IsDefault, w.IsActive)).ToList();
    }

    public async Task<WarehouseDto> SaveWarehouseAsync(Actor actor, Guid? id, SaveWarehouseRequest r, CancellationToken ct = default)
    {
        actor.Require("stores.manage");
        // Only existence is checked here, so a warehouse may be placed in an inactive or
        // soft-deleted branch.
        if (!await _data.AnyAsync(_data.Query<Branch>().Where(b => b.Id == r.BranchId), ct))
            throw AppException.NotFound("branch.not_found", "Sucursal no encontrada.");

        Warehouse warehouse;
        if (id is null)
        {
            // A new warehouse created inactive is saved with IsDefault false even if the request
            // asked for default. It therefore skips the default-unsetting step below.
            warehouse = new Warehouse(r.Name, r.BranchId, r.IsDefault);
            if (!r.IsActive) warehouse.Update(r.Name, r.BranchId, false, false);
            _data.Add(warehouse);
        }
        else
        {
            // The edit path checks the default flag, then stock, then history, in that order,
            // before any field changes.
            warehouse = await _data.FirstOrDefaultAsync(_data.Query<Warehouse>().Where(w => w.Id == id), ct)
                        ?? throw AppException.NotFound("warehouse.not_found", "Bodega no encontrada.");
            // A branch always needs a warehouse to sell from.
            if (warehouse.IsDefault && !r.IsDefault)
                throw AppException.Conflict("warehouse.default_required", "Cada sucursal necesita una bodega de venta: marque otra como de venta.");
            // Deactivate only when it holds no stock, so by-warehouse stock
            // can't be stranded into something the UI won't show.
            if (!r.IsActive)
            {
                // Any non-zero level blocks deactivation, negative quantities included.
                if (await _data.AnyAsync(_data.Query<StockLevel>().Where(s => s.WarehouseId == warehouse.Id && s.Quantity != 0), ct))
                    throw AppException.Conflict("warehouse.has_stock", "La bodega tiene existencias. Trasládelas antes de desactivarla.");
            }
            // Stock positions are keyed by warehouse — moving one with history to another
            // branch strands that history.
            if (warehouse.BranchId != r.BranchId && await WarehouseHasHistoryAsync(warehouse.Id, ct))
                throw AppException.Conflict("warehouse.has_history", "Esta bodega ya tiene movimientos de inventario y no se puede cambiar de sede. Cree una bodega nueva en la otra sede y traslade allí la mercancía.");
            // The history check runs only when the branch actually changes, so renames and flag
            // edits skip those queries.
            warehouse.Update(r.Name, r.BranchId, r.IsDefault, r.IsActive);
        }
        // Only one default per branch is kept. Any other default warehouse in the target branch is
        // cleared in the same commit.
        if (warehouse.IsDefault)
        {
            // The query uses r.BranchId, the warehouse's branch after saving, not its previous
            // branch.
            foreach (var other in await _data.ListAsync(_data.Query<Warehouse>().Where(w => w.BranchId == r.BranchId && w.IsDefault && w.Id != warehouse.Id), ct))
                other.UnsetDefault();
        }
        await _uow.SaveChangesAsync(ct);
        // The saved warehouse is returned from the full list so its branch name and position match
        // the collection.
        return (await GetWarehousesAsync(ct)).First(w => w.Id == warehouse.Id);
    }

    // ------------------------------------------------------------ cash registers
    public async Task<IReadOnlyList<RegisterAdminDto>> GetRegistersAsync(CancellationToken ct = default)
    {
        // All branches are loaded by name, deleted ones included, so every register resolves a
        // branch name.
        var branches = (await _data.ListAsync(_data.Query<Branch>(), ct)).ToDictionary(b => b.Id, b => b.Name);
        // The ids of registers with an open session are loaded into a set, so each register's
        // "open" flag is a constant-time lookup.
        var open = (await _data.ListAsync(_data.Query<CashSession>()
            .Where(s => s.Status == CashSessionStatus.Open).Select(s => s.RegisterId), ct)).ToHashSet();
        var registers = await _data.ListAsync(_data.Query<CashRegister>().Where(r => r.DeletedUtc == null).OrderBy(r => r.Code), ct);
        // The fiscal channel is cast from the domain enum to the contract enum by underlying
        // value.
        return registers.Select(r => new RegisterAdminDto(r.Id, r.Code, r.Name, r.BranchId,
            branches.GetValueOrDefault(r.BranchId, ""), r.IsActive, open.Contains(r.Id),
            r.SendToDianByDefault, (FiscalChannelKind)r.FiscalChannel)).ToList();
    }

    public async Task<RegisterAdminDto> SaveRegisterAsync(Actor actor, Guid? id, SaveRegisterRequest r, CancellationToken ct = default)
    {
        actor.Require("stores.manage");
        // The register code is normalised the same way as branch codes: trimmed and upper-cased
        // before the uniqueness check.
        var code = r.Code.Trim().ToUpperInvariant();
        if (await _data.AnyAsync(_data.Query<CashRegister>().Where(x => x.Code == code && x.Id != id && x.DeletedUtc == null), ct))
            throw AppException.Conflict("register.code_taken", $"Ya existe una caja con el código {code}.");
        // Unlike warehouses, a register can only be attached to an active branch.
        if (!await _data.AnyAsync(_data.Query<Branch>().Where(b => b.Id == r.BranchId && b.IsActive), ct))
            throw AppException.NotFound("branch.not_found", "Sucursal no encontrada o inactiva.");

        CashRegister register;
        if (id is null)
        {
            // The constructor takes only code, name and branch. The request's IsActive and the
            // other fields go through Update only on the edit path.
            register = new CashRegister(r.Code, r.Name, r.BranchId);
            _data.Add(register);
        }
        else
        {
            register = await _data.FirstOrDefaultAsync(_data.Query<CashRegister>().Where(x => x.Id == id), ct)
                       ?? throw AppException.NotFound("cash.register_not_found", "Caja no encontrada.");
            // Same rule as warehouses: a history of shifts ties the drawer to its branch.
            if (register.BranchId != r.BranchId || !r.IsActive)
            {
                if (await _data.AnyAsync(_data.Query<CashSession>().Where(s => s.RegisterId == register.Id
                    && s.Status == CashSessionStatus.Open), ct))
                    throw AppException.Conflict("register.open_session", "La caja tiene un turno abierto. Ciérrelo antes de moverla o desactivarla.");
            }
            // Any session, open or closed, or any sale recorded on the register ties it to its
            // branch.
            if (register.BranchId != r.BranchId
                && (await _data.AnyAsync(_data.Query<CashSession>().Where(x => x.RegisterId == register.Id), ct)
                    || await _data.AnyAsync(_data.Query<Lanverex.Domain.Sales.Sale>().Where(x => x.RegisterId == register.Id), ct)))
                throw AppException.Conflict("register.has_history", "Esta caja ya tiene turnos o ventas y no se puede cambiar de sede. Cree una caja nueva en la otra sede.");
            register.Update(r.Code, r.Name, r.BranchId, r.IsActive);
        }
        // The fiscal channel is set on both the create and the edit path, cast by underlying value
        // into the domain enum.
        register.SetFiscalChannel((Lanverex.Domain.Fiscal.FiscalChannel)r.FiscalChannel);
        // The audit details use the normalised code and add an "inactiva" suffix when the register
        // is saved inactive.
        _audit.Add(new AuditEntry(_clock.UtcNow, "stores.register_saved",
            userId: actor.UserId, terminal: actor.Terminal, details: $"{code} {r.Name}{(r.IsActive ? "" : " inactiva")}"));
        await _uow.SaveChangesAsync(ct);
        // Same response shape the collections return: one entry per register, so the
        // client can use the result as-is instead of refetching the whole list.
        return (await GetRegistersAsync(ct)).First(x => x.Id == register.Id);
    }

    // ----------------------------------------------------------- price lists
    public async Task<IReadOnlyList<PriceListDto>> GetPriceListsAsync(CancellationToken ct = default)
    {
        // Lists sort by name. All lists are returned, inactive ones included.
        var lists = await _data.ListAsync(_data.Query<PriceList>().OrderBy(l => l.Name), ct);
        // Only the list id of each product price row is loaded. The counts per list are then made
        // in memory.
        var prices = await _data.ListAsync(_data.Query<ProductPrice>().Select(p => p.PriceListId), ct);
        // Customer and branch counts count references to each list. Branches are counted even when
        // soft-deleted.
        var customers = await _data.ListAsync(_data.Query<Customer>().Where(c => c.PriceListId != null).Select(c => c.PriceListId!.Value), ct);
        var branches = await _data.ListAsync(_data.Query<Branch>().Where(b => b.PriceListId != null).Select(b => b.PriceListId!.Value), ct);
        // A list bound to a branch shows that branch's name. A list for all branches shows null.
        var branchNames = (await _data.ListAsync(_data.Query<Branch>(), ct)).ToDictionary(b => b.Id, b => b.Name);
        return lists.Select(l => new PriceListDto(l.Id, l.Name, l.IsActive,
            prices.Count(p => p == l.Id), customers.Count(c => c == l.Id), branches.Count(b => b == l.Id),
            l.MinQuantity, l.BranchId, l.BranchId is { } bid ? branchNames.GetValueOrDefault(bid) : null)).ToList();
    }

    /// <summary>List names are unique: two lists can't be told apart by name otherwise.</summary>
    public async Task<PriceListDto> SavePriceListAsync(Actor actor, Guid? id, SavePriceListRequest r, CancellationToken ct = default)
    {
        // Price lists need catalog.manage, while branches, registers and payment methods need
        // stores.manage.
        actor.Require("catalog.manage");
        var name = r.Name.Trim();
        // The name is trimmed, then compared for exact equality against every list, inactive ones
        // included.
        if (await _data.AnyAsync(_data.Query<PriceList>().Where(l => l.Name == name && l.Id != id), ct))
            throw AppException.Conflict("pricelist.name_taken", "Ya existe una lista con ese nombre.");

        Branch? branch = null;
        // When a branch is requested it must exist and not be soft-deleted. A null BranchId makes
        // the list apply to all branches.
        if (r.BranchId is { } branchId)
            branch = await _data.FirstOrDefaultAsync(_data.Query<Branch>().Where(b => b.Id == branchId && b.DeletedUtc == null), ct)
                     ?? throw AppException.NotFound("branch.not_found", "La sede elegida no existe.");
        PriceList list;
        if (id is null)
        {
            list = new PriceList(name);
            list.Update(name, r.IsActive, r.MinQuantity);
            _data.Add(list);
        }
        else
        {
            list = await _data.FirstOrDefaultAsync(_data.Query<PriceList>().Where(l => l.Id == id), ct)
                   ?? throw AppException.NotFound("pricelist.not_found", "Lista no encontrada.");
            // Update runs before the branch conflict check. A conflict throws before the commit,
            // so the change is never saved.
            list.Update(name, r.IsActive, r.MinQuantity);
            // Refuse to quietly steal a list another branch relies on.
            if (r.BranchId is { } target)
            {
                // This looks for other live branches that use this list as their price list.
                // Binding the list to the target branch would take it away from them.
                var elsewhere = await _data.ListAsync(_data.Query<Branch>()
                    .Where(b => b.PriceListId == list.Id && b.Id != target && b.DeletedUtc == null).Select(b => b.Name), ct);
                if (elsewhere.Count > 0)
                    throw AppException.Conflict("pricelist.used_by_branch", $"La sede {string.Join(", ", elsewhere)} usa esta lista. Quítesela en Configuración › Sedes antes de dejarla solo para otra sede.");
            }
        }
        // SetBranch runs on both paths. A null branch id makes the list shared by all branches
        // again.
        list.SetBranch(branch?.Id);
        // A list without a minimum quantity becomes the branch's default when the branch
        // has none chosen yet.
        if (branch is not null && branch.PriceListId is null && list.MinQuantity is null)
            branch.Update(branch.Code, branch.Name, branch.Address, branch.Phone, list.Id, branch.IsActive);
        await _uow.SaveChangesAsync(ct);
        return (await GetPriceListsAsync(ct)).First(l => l.Id == list.Id);
    }

    /// <summary>Active products that are not services (at most 500), each with its price in
    /// the list, or null where the list has none.</summary>
    public async Task<IReadOnlyList<PriceListItemDto>> GetPriceListItemsAsync(Guid listId, string? search, CancellationToken ct = default)
    {
        // Services are left out, and so are inactive products.
        var products = _data.Query<Product>().Where(p => p.IsActive && p.Kind != ProductKind.Service);
        if (!string.IsNullOrWhiteSpace(search))
            products = products.Where(p => p.Name.Contains(search) || p.Code.Contains(search));
        // Results are sorted by name and capped at 500 before prices are fetched, so the price
        // query only covers the rows shown.
        var shown = await _data.ListAsync(products.OrderBy(p => p.Name).Take(500), ct);
        var ids = shown.Select(p => p.Id).ToList();
        var prices = (await _data.ListAsync(_data.Query<ProductPrice>()
            .Where(p => p.PriceListId == listId && ids.Contains(p.ProductId)), ct)).ToDictionary(p => p.ProductId, p => p.Price);
        // Each row carries the product's own price next to the list price, which is null where the
        // list has no row for the product.
        return shown.Select(p => new PriceListItemDto(p.Id, p.Code, p.Name, p.Price,
            prices.TryGetValue(p.Id, out var v) ? v : null)).ToList();
    }

    // ------------------------------------------------- complete pricing

    /// <summary>Every price list, in name order, with the product's price in each and the
    /// prices of its presentations in that list. Lists without a row for the product show null.</summary>
    public async Task<IReadOnlyList<ProductPriceSlotDto>> GetProductListPricesAsync(Guid productId, CancellationToken ct = default)
    {
        var lists = await _data.ListAsync(_data.Query<PriceList>().OrderBy(l => l.Name), ct);
        // This expects at most one price row per list for a product. SetListPriceAsync keeps that
        // by updating an existing row instead of adding a second.
        var prices = (await _data.ListAsync(_data.Query<ProductPrice>().Where(p => p.ProductId == productId), ct))
            .ToDictionary(p => p.PriceListId);
        // The presentation ids stay an IQueryable and go into the next query as a subquery, so
        // only this product's presentation prices load.
        var presentations = _data.Query<ProductPresentation>().Where(p => p.ProductId == productId).Select(p => p.Id);
        var presentationPrices = await _data.ListAsync(_data.Query<PresentationPrice>().Where(p => presentations.Contains(p.PresentationId)), ct);
        // Presentation prices are grouped by list, so each slot gets only the presentation prices
        // of its own list.
        var byPresentation = presentationPrices
            .GroupBy(p => p.PriceListId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<PresentationListPriceDto>)g
                .Select(p => new PresentationListPriceDto(p.PresentationId, p.Price)).ToList());
        var branchNames = (await _data.ListAsync(_data.Query<Branch>(), ct)).ToDictionary(b => b.Id, b => b.Name);
        return lists.Select(l =>
        {
            var branch = l.BranchId is { } bid ? branchNames.GetValueOrDefault(bid) : null;
            // This is null when the list has no presentation prices for this product.
            var priceHere = byPresentation.GetValueOrDefault(l.Id);
            // The slot carries both the list's minimum quantity and the product row's own minimum.
            // Without a product row the price and the row minimum are null.
            return prices.TryGetValue(l.Id, out var p)
                ? new ProductPriceSlotDto(l.Id, l.Name, l.IsActive, p.Price, l.MinQuantity, p.MinQuantity, priceHere, branch)
                : new ProductPriceSlotDto(l.Id, l.Name, l.IsActive, null, l.MinQuantity, null, priceHere, branch);
        }).ToList();
    }

    /// <summary>Stores one presentation's price in a list, null clears it.</summary>
    public async Task SetPresentationListPriceAsync(Actor actor, Guid listId, PresentationListPriceDto r, CancellationToken ct = default)
    {
        actor.Require("catalog.manage");
        // Both the list and the presentation must exist. The presentation is not checked to belong
        // to any particular product.
        if (!await _data.AnyAsync(_data.Query<PriceList>().Where(l => l.Id == listId), ct))
            throw AppException.NotFound("pricelist.not_found", "Lista no encontrada.");
        if (!await _data.AnyAsync(_data.Query<ProductPresentation>().Where(p => p.Id == r.PresentationId), ct))
            throw AppException.NotFound("presentation.not_found", "Esa presentación ya no existe en el producto.");
        var price = await _data.FirstOrDefaultAsync(_data.Query<PresentationPrice>()
            .Where(p => p.PriceListId == listId && p.PresentationId == r.PresentationId), ct);
        // There are three cases: a null price removes an existing row (and does nothing if none
        // exists), a missing row is added, and an existing row is updated.
        if (r.Price is null) { if (price is not null) _data.Remove(price); }
        else if (price is null) _data.Add(new PresentationPrice(listId, r.PresentationId, r.Price.Value));
        else price.SetPrice(r.Price.Value);
        await _uow.SaveChangesAsync(ct);
    }

    /// <summary>Stores one product's price in a list, with its own minimum quantity —
    /// or removes the row, null clears it.</summary>
    public async Task SetListPriceAsync(Actor actor, Guid listId, SetListPriceRequest r, CancellationToken ct = default)
    {
        actor.Require("catalog.manage");
        var price = await _data.FirstOrDefaultAsync(_data.Query<ProductPrice>()
            .Where(p => p.PriceListId == listId && p.ProductId == r.ProductId), ct);
        // A null price removes the row if there is one. The minimum quantity is then ignored.
        if (r.Price is null) { if (price is not null) _data.Remove(price); }
        else
        {
            // The new row is assigned into price inside the Add call, so SetMinQuantity below also
            // applies to a newly created row.
            if (price is null) _data.Add(price = new ProductPrice(listId, r.ProductId, r.Price.Value));
            else price.SetPrice(r.Price.Value);
            price.SetMinQuantity(r.MinQuantity);
        }
        await _uow.SaveChangesAsync(ct);
    }

    /// <summary>Configuración › Medios de pago: todos, aunque estén inactivos.</summary>
    public async Task<IReadOnlyList<PaymentMethodDto>> GetPaymentMethodsAsync(bool includeInactive, CancellationToken ct = default)
    {
        // Soft-deleted methods are always excluded. Inactive ones are excluded only when
        // includeInactive is false.
        var methods = _data.Query<PaymentMethodConfig>().Where(m => m.DeletedUtc == null);
        if (!includeInactive) methods = methods.Where(m => m.IsActive);
        // Methods sort by SortOrder and then by name.
        return (await _data.ListAsync(methods.OrderBy(m => m.SortOrder).ThenBy(m => m.Name), ct)).Select(ToDto).ToList();
    }

    public async Task<PaymentMethodDto> SavePaymentMethodAsync(Actor actor, Guid? id, SavePaymentMethodRequest r, CancellationToken ct = default)
    {
        actor.Require("stores.manage");
        var name = r.Name.Trim();
        if (await _data.AnyAsync(_data.Query<PaymentMethodConfig>()
            .Where(m => m.Name == name && m.Id != id && m.DeletedUtc == null), ct))
            throw AppException.Conflict("paymethod.name_taken", "Ya existe un medio de pago con ese nombre.");

        PaymentMethodConfig method;
        if (id is null)
        {
            // On creation, gift card and store credit kinds are refused, and a cash method must
            // name a currency. Editing an existing method skips this check.
            if (r.Kind is PayMethod.GiftCard or PayMethod.StoreCredit
                || (r.Kind == PayMethod.Cash && string.IsNullOrWhiteSpace(r.Currency)))
                throw new AppException(AppErrorKind.Validation, "paymethod.kind",
                    "Cree medios de tipo tarjeta, transferencia, tarjeta regalo, bono u otro.");
            // The contract kind is cast to the domain enum by underlying value. User-created
            // methods are never system methods.
            method = new PaymentMethodConfig(name, (PaymentMethod)r.Kind, r.RequiresReference, r.SortOrder, isSystem: false);
            // Update applies IsActive, which the constructor does not take.
            method.Update(name, r.RequiresReference, r.SortOrder, r.IsActive);
            _data.Add(method);
        }
        else
        {
            method = await _data.FirstOrDefaultAsync(_data.Query<PaymentMethodConfig>().Where(m => m.Id == id), ct)
                     ?? throw AppException.NotFound("paymethod.not_found", "Medio de pago no encontrado.");
            method.Update(name, r.RequiresReference, r.SortOrder, r.IsActive);
        }
        // The electronic suggestion is applied on both paths, before the currency step.
        method.SetElectronicSuggestion(r.SuggestsElectronic, r.ElectronicFromAmount);
        // Currency validation runs after the other fields are set. A throw there discards those
        // changes because nothing has been committed yet.
        await SetMethodCurrencyAsync(method, r, ct);
        _audit.Add(new AuditEntry(_clock.UtcNow, "stores.payment_method_saved", userId: actor.UserId,
            terminal: actor.Terminal, details: name + (r.IsActive ? "" : " inactivo")));
        await _uow.SaveChangesAsync(ct);
        // The DTO is built from the in-memory entity, not by re-querying.
        return ToDto(method);
    }

    /// <summary>Which currency a method books in. Only custom cash, card, transfer and other
    /// methods may take a foreign one. Empty or the business's own legal currency means none.</summary>
    private async Task SetMethodCurrencyAsync(PaymentMethodConfig method, SavePaymentMethodRequest r, CancellationToken ct)
    {
        // A blank currency becomes null. Otherwise the code is trimmed and upper-cased, so " usd "
        // becomes "USD".
        var code = string.IsNullOrWhiteSpace(r.Currency) ? null : r.Currency.Trim().ToUpperInvariant();
        // A code equal to the business's legal currency is stored as null, meaning the method
        // books in the local currency.
        if (code == (await _reference.BusinessAsync(ct)).LegalCurrency) code = null;
        if (code is not null)
        {
            // System methods and methods of any kind other than cash, card, transfer or other
            // can't take a foreign currency.
            if (method.IsSystem || method.Kind is not (PaymentMethod.Cash or PaymentMethod.Card or PaymentMethod.Transfer or PaymentMethod.Other))
                throw new AppException(AppErrorKind.Validation, "paymethod.currency_kind",
                    "Solo efectivo, tarjeta, transferencia u otro pueden recibir otra moneda.");
            // The currency must exist, be active and not be soft-deleted.
            if (!await _data.AnyAsync(_data.Query<Currency>()
                .Where(c => c.Code == code && c.IsActive && c.DeletedUtc == null), ct))
                throw new AppException(AppErrorKind.Validation, "paymethod.currency", $"La moneda {code} no está activa en Monedas y tasas.");
            // A chosen rate type must belong to the same currency code. When no rate type is
            // given, this check is skipped.
            if (r.RateTypeId is { } typeId && !await _data.AnyAsync(_data.Query<ExchangeRateType>()
                .Where(t => t.Id == typeId && t.CurrencyCode == code && t.DeletedUtc == null), ct))
                throw new AppException(AppErrorKind.Validation, "paymethod.rate_type", $"La tasa elegida no es de {code}.");
        }
        // SetCurrency runs even when the code is null, so clearing the currency also goes through
        // here together with the rate type and the ChargesIgtf flag.
        method.SetCurrency(code, r.RateTypeId, r.ChargesIgtf);
    }

    /// <summary>
    /// For each stored file the DTO carries a presence flag and the last eight characters of the
    /// file name without its extension. The full stored name is not exposed.
    /// </summary>
    private static PaymentMethodDto ToDto(PaymentMethodConfig m) =>
        new(m.Id, m.Name, (PayMethod)m.Kind, m.RequiresReference, m.SortOrder, m.IsActive, m.IsSystem,
            m.ImageFile is not null, m.ImageFile is null ? null : Path.GetFileNameWithoutExtension(m.ImageFile)[^8..],
            m.QrFile is not null, m.QrFile is null ? null : Path.GetFileNameWithoutExtension(m.QrFile)[^8..],
            m.SuggestsElectronic, m.ElectronicFromAmount, m.Currency, m.RateTypeId, m.ChargesIgtf);

    // ------------------------------------------- imágenes de los medios de pago

    static readonly HashSet<string> ImageTypes = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".webp", ".avif" };
    /// <summary>Carpeta donde se guardan las imágenes y los QR de los medios de pago.</summary>
    public const string PaymentImagesFolder = "paymentimages";

    public async Task<PaymentMethodDto> SetPaymentMethodImageAsync(Actor actor, Guid id, Stream content, string fileName, CancellationToken ct = default, bool qr = false)
    {
        actor.Require("stores.manage");
        var method = await RequireMethodAsync(id, ct);
        var extension = Path.GetExtension(fileName);
        // The extension check ignores case, so ".PNG" and ".png" are both accepted.
        if (!ImageTypes.Contains(extension))
            throw new AppException(AppErrorKind.Validation, "image.format", "Use una imagen PNG, JPG, WEBP o AVIF.");
        // The new file is saved before the old one is deleted, so a failed save leaves the
        // previous image in place.
        var saved = await _files.SaveAsync(PaymentImagesFolder, extension, content, ct);
        // The qr flag picks which of the method's two file slots, the QR or the plain image, is
        // replaced.
        if (qr && method.QrFile is not null) _files.Delete(PaymentImagesFolder, method.QrFile);
        if (!qr && method.ImageFile is not null) _files.Delete(PaymentImagesFolder, method.ImageFile);
        if (qr) method.SetQr(saved); else method.SetImage(saved);
        // The entity is committed after the vault operations. The file operations happen outside
        // the unit of work.
        await _uow.SaveChangesAsync(ct);
        return ToDto(method);
    }

    public async Task<PaymentMethodDto> DeletePaymentMethodImageAsync(Actor actor, Guid id, CancellationToken ct = default, bool qr = false)
    {
        actor.Require("stores.manage");
        var method = await RequireMethodAsync(id, ct);
        // Only the file in the slot named by qr is deleted. When that slot is already empty, the
        // entity is still cleared and saved.
        var file = qr ? method.QrFile : method.ImageFile;
        if (file is not null) _files.Delete(PaymentImagesFolder, file);
        if (qr) method.SetQr(null); else method.SetImage(null);
        await _uow.SaveChangesAsync(ct);
        return ToDto(method);
    }

    /// <summary>La ruta real del archivo de un medio de pago, para servirlo sin adivinar la carpeta.</summary>
    public async Task<string?> PaymentMethodImagePathAsync(Guid id, CancellationToken ct, bool qr = false)
    {
        // Only the stored file name of the chosen slot is projected. The result is null when the
        // method doesn't exist or has no file in that slot.
        var name = await _data.FirstOrDefaultAsync(_data.Query<PaymentMethodConfig>().Where(m => m.Id == id)
            .Select(m => qr ? m.QrFile : m.ImageFile), ct);
        // The vault maps the folder and stored name to a full path, so callers can serve the file
        // without building the path themselves.
        return name is null ? null : _files.Resolve(PaymentImagesFolder, name);
    }

    /// <summary>
    /// Shared by the image methods: it loads the tracked entity or throws the not-found error.
    /// </summary>
    private async Task<PaymentMethodConfig> RequireMethodAsync(Guid id, CancellationToken ct) =>
        await _data.FirstOrDefaultAsync(_data.Query<PaymentMethodConfig>().Where(m => m.Id == id), ct)
        ?? throw AppException.NotFound("paymethod.not_found", "Medio de pago no encontrado.");

    /// <summary>Whether anything points at this warehouse's positions. Stock and the counts
    /// are keyed by warehouse, so moving one that has history strands that history under a
    /// site it no longer belongs to.</summary>
    private async Task<bool> WarehouseHasHistoryAsync(Guid id, CancellationToken ct) =>
        await _data.AnyAsync(_data.Query<StockMovement>().Where(m => m.WarehouseId == id), ct)
        || await _data.AnyAsync(_data.Query<StockLevel>().Where(s => s.WarehouseId == id && s.Quantity != 0), ct)
        || await _data.AnyAsync(_data.Query<StockTransfer>().Where(t => t.FromWarehouseId == id || t.ToWarehouseId == id), ct)
        || await _data.AnyAsync(_data.Query<PurchaseOrder>().Where(o => o.WarehouseId == id), ct)
        || await _data.AnyAsync(_data.Query<PhysicalCount>().Where(c => c.WarehouseId == id), ct)
        || await _data.AnyAsync(_data.Query<Layaway>().Where(l => l.WarehouseId == id), ct)
        || await _data.AnyAsync(_data.Query<SerialItem>().Where(x => x.WarehouseId == id), ct);
}
