/*
 * Manages store sellers and their monthly sales goals. It lists and saves sellers, checking that
 * codes are unique and branches exist, and it offers the point of sale a seller list that depends
 * on the business seller mode. It also computes and saves each seller's progress against a monthly
 * goal. Every public method checks the actor's permissions first, and each write adds an audit
 * entry before committing through the unit of work. SaveGoalsAsync ends by returning GetGoalsAsync
 * for the same month, and ToDto uses the names from BranchNamesAsync.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// El catálogo de vendedores de la tienda y sus metas mensuales.
/// El modo del punto de venta vive en la ficha del negocio.
/// </summary>
public sealed class SellerService
{
    private readonly IDataStore data;
    private readonly IUnitOfWork uow;
    private readonly IClock clock;
    /// <summary>
    /// Supplies the business settings read here: the seller mode for the point of sale and the time
    /// zone for goal periods.
    /// </summary>
    private readonly ReferenceData reference;
    private readonly IAuditLog audit;

    public SellerService(IDataStore data, IUnitOfWork uow, IClock clock, ReferenceData reference, IAuditLog audit)
    {
        this.data = data;
        this.uow = uow;
        this.clock = clock;
        this.reference = reference;
        this.audit = audit;
    }

    public async Task<IReadOnlyList<SellerDto>> GetAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("sellers.manage");

        // Soft-deleted sellers are left out; active sellers sort first because true sorts above
        // false when descending, then by name.
        var sellers = await data.ListAsync(data.Query<Seller>().Where(s => s.DeletedUtc == null)
            .OrderByDescending(s => s.IsActive).ThenBy(s => s.Name), ct);
        var branches = await BranchNamesAsync(ct);
        return sellers.Select(s => ToDto(s, branches)).ToList();
    }

    public async Task<SellerDto> SaveAsync(Actor actor, Guid? id, SaveSellerRequest r, CancellationToken ct = default)
    {
        actor.Require("sellers.manage");

        // A null code becomes empty, then it is trimmed and upper-cased, so " ab1 " and "AB1"
        // count as the same code.
        var code = (r.Code ?? "").Trim().ToUpperInvariant();
        // On update, the seller's own row is excluded so that it can keep its current code.
        if (await data.AnyAsync(data.Query<Seller>().Where(s => s.Code == code && s.Id != id && s.DeletedUtc == null), ct))
        {
            throw AppException.Conflict("seller.code_taken", $"El código {code} ya lo tiene otro vendedor.");
        }

        // Duplicate ids are removed so the count check below is exact: [A, A, B] becomes [A, B]
        // and needs two live branches. An empty list skips the check.
        var branchIds = (r.BranchIds ?? Array.Empty<Guid>()).Distinct().ToList();
        if (branchIds.Count > 0)
        {
            var existing = await data.CountAsync(data.Query<Domain.Inventory.Branch>()
                .Where(b => branchIds.Contains(b.Id) && b.DeletedUtc == null), ct);
            if (existing != branchIds.Count) throw AppException.NotFound("seller.branch_not_found", "Una de las sedes elegidas ya no existe.");
        }

        Seller seller;
        if (id == null)
        {
            // Creation passes no IsActive value; r.IsActive is applied only on update.
            seller = new Seller(code, r.Name, r.DocumentNumber, branchIds);
            data.Add(seller);
        }
        else
        {
            seller = await data.FirstOrDefaultAsync(data.Query<Seller>().Where(s => s.Id == id && s.DeletedUtc == null), ct)
                ?? throw AppException.NotFound("seller.not_found", "El vendedor no existe.");
            seller.Update(code, r.Name, r.DocumentNumber, branchIds, r.IsActive);
        }

        audit.Add(new Domain.Auditing.AuditEntry(clock.UtcNow, id == null ? "sellers.created" : "sellers.updated",
            actor.UserId, null, actor.Terminal, $"{seller.Code} {seller.Name}"));
        await uow.SaveChangesAsync(ct);

        // Branch names are loaded after the save to build the returned DTO.
        var branches = await BranchNamesAsync(ct);
        return ToDto(seller, branches);
    }

    /// <summary>
    /// Los vendedores que el punto de venta puede ofrecer, según el modo del negocio. Apagado → ninguno.
    /// Si no, los activos; si la caja abierta vive en una sede, sólo los que trabajan allí.
    /// </summary>
    public async Task<PosSellersDto> GetForPosAsync(Actor actor, Guid? registerId, CancellationToken ct = default)
    {
        // El mismo permiso que la captura de ventas: cualquiera que pueda vender necesita quién va atendiendo.
        if (!actor.Has("sales.create") && !actor.Has("tables.operate"))
        {
            // This is reached only when the actor has neither permission, so the requirement
            // reported is sales.create.
            actor.Require("sales.create");
        }

        var business = await reference.BusinessAsync(ct);
        if (business.SellerMode == SellerMode.Off)
        {
            return new PosSellersDto(SellerModeKind.Off, Array.Empty<SellerOptionDto>());
        }

        // Only active, non-deleted sellers are offered, ordered by name.
        var sellers = await data.ListAsync(data.Query<Seller>().Where(s => s.DeletedUtc == null && s.IsActive).OrderBy(s => s.Name), ct);

        if (registerId != null)
        {
            var branchId = await RegisterBranchAsync(registerId.Value, ct);
            // If no register matches, branchId is null and every active seller is kept.
            if (branchId != null) sellers = sellers.Where(s => s.WorksAt(branchId.Value)).ToList();
        }

        // The cast maps between the two enums by their underlying numeric value.
        return new PosSellersDto((SellerModeKind)business.SellerMode,
            sellers.Select(s => new SellerOptionDto(s.Id, s.Code, s.Name)).ToList());
    }

    /// <summary>
    /// Projecting to Guid? lets a missing register come back as null instead of an empty Guid.
    /// </summary>
    internal async Task<Guid?> RegisterBranchAsync(Guid registerId, CancellationToken ct)
        => await data.FirstOrDefaultAsync(data.Query<Domain.Cash.CashRegister>().Where(r => r.Id == registerId).Select(r => (Guid?)r.BranchId), ct);

    // ----- metas mensuales -------------------------------------------------------------------------------------------

    /// <summary>
    /// La meta de venta de cada vendedor en un mes y cuánto lleva, para medir ritmo y repartir. El periodo se mide en
    /// la zona horaria del negocio.
    /// </summary>
    public async Task<SellerGoalsDto> GetGoalsAsync(Actor actor, int year, int month, CancellationToken ct = default)
    {
        // Either reports.view or sellers.manage is enough.
        if (!actor.Has("reports.view")) actor.Require("sellers.manage");

        // The range is checked before the DateOnly is built, so an invalid month never reaches its
        // constructor.
        if (year is < 2000 or > 2100 || month is < 1 or > 12)
        {
            throw new AppException(AppErrorKind.Validation, "seller_goal.period", "Elija un mes válido.");
        }

        var zone = (await reference.BusinessAsync(ct)).TimeZoneId;
        var firstDay = new DateOnly(year, month, 1);
        // The period runs from local midnight on the first of the month to local midnight on the
        // first of the next month, both converted to UTC; the sales query below uses it as a
        // half-open range.
        var start = clock.LocalToUtc(firstDay.ToDateTime(TimeOnly.MinValue), zone);
        var end = clock.LocalToUtc(firstDay.AddMonths(1).ToDateTime(TimeOnly.MinValue), zone);

        var sales = await data.ListAsync(data.Query<Sale>()
            .Where(s => s.IssuedUtc >= start && s.IssuedUtc < end)
            .Select(s => new { s.SellerId, s.Kind, s.Total }), ct);
        // Goals are keyed by seller id, with one goal row expected per seller and month.
        var goals = (await data.ListAsync(data.Query<SellerGoal>().Where(g => g.Year == year && g.Month == month), ct))
            .ToDictionary(g => g.SellerId, g => g.Amount);

        // Los activos, más los inactivos o borrados que tengan ventas o meta este mes.
        var withSales = sales.Select(s => s.SellerId).Where(id => id != null).Select(id => id!.Value).Distinct().ToList();
        var goalIds = goals.Keys.ToList();
        // Inactive or deleted sellers join the pool only when they have sales or a goal in this
        // month.
        var pool = await data.ListAsync(data.Query<Seller>()
            .Where(s => (s.DeletedUtc == null && s.IsActive) || withSales.Contains(s.Id) || goalIds.Contains(s.Id)), ct);

        var today = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, zone));
        // Example: on 10 April in the business zone, April gives elapsed 10 and daysInMonth 30.
        var daysInMonth = DateTime.DaysInMonth(year, month);
        // Mes futuro: 0 días; mes pasado: el mes completo; mes en curso: hasta hoy.
        var elapsed = today < firstDay ? 0 : today >= firstDay.AddMonths(1) ? daysInMonth : today.Day;

        var rows = pool
            .Select(seller =>
            {
                var own = sales.Where(s => s.SellerId == seller.Id).ToList();
                var invoices = own.Where(s => s.Kind == SaleKind.Sale).ToList();
                var returns = own.Where(s => s.Kind == SaleKind.Return).Sum(s => s.Total);
                var gross = invoices.Sum(s => s.Total);
                // Returns are subtracted from invoiced sales; kinds other than Sale and Return
                // count in neither amount.
                var net = gross - returns;

                var goal = goals.GetValueOrDefault(seller.Id);
                // This projects net sales to the end of the month: 3,000,000 after 10 of 30 days
                // gives 9,000,000. A zero elapsed count for a future month avoids dividing by
                // zero.
                var dailyPace = elapsed == 0 ? 0m : Math.Round(net / elapsed * daysInMonth, 0, MidpointRounding.AwayFromZero);

                // The arguments in order are: the non-invoice document count, the average ticket
                // (gross divided by invoices, 0 with none), the percentage (null when the goal is
                // 0), and the remaining amount floored at 0.
                return new SellerProgressRow(seller.Id, seller.Code, seller.Name,
                    seller.IsActive && seller.DeletedUtc == null, goal, invoices.Count, own.Count - invoices.Count,
                    returns, Net: net,
                    invoices.Count == 0 ? 0 : Math.Round(gross / invoices.Count, 0, MidpointRounding.AwayFromZero),
                    Percent: goal <= 0 ? null : Math.Round(net * 100m / goal, 1, MidpointRounding.AwayFromZero),
                    Math.Max(0, goal - net),
                    dailyPace);
            })
            // Primero el mayor avance frente a la meta; los que no tienen meta al final, por venta neta y nombre.
            .OrderByDescending(r => r.Percent ?? -1m)
            .ThenByDescending(r => r.Net)
            .ThenBy(r => r.Name)
            .ToList();

        // Sales with no seller are reported apart: Sale totals add, and every other kind
        // subtracts.
        var orphanRow = sales.Where(s => s.SellerId == null);
        var orphan = orphanRow.Sum(s => s.Kind == SaleKind.Sale ? s.Total : -s.Total);

        // Goal and net totals cover only the listed rows; sales with no seller are carried
        // separately.
        return new SellerGoalsDto(year, month, elapsed, daysInMonth, rows,
            rows.Sum(r => r.Goal), rows.Sum(r => r.Net), orphan);
    }

    /// <summary>
    /// Guarda la meta de los vendedores que vienen en la lista. Cero en una meta existente la quita; los vendedores
    /// que no vienen en la lista se quedan como estaban.
    /// </summary>
    public async Task<SellerGoalsDto> SaveGoalsAsync(Actor actor, SaveSellerGoalsRequest r, CancellationToken ct = default)
    {
        actor.Require("sellers.manage");

        if (r.Year is < 2000 or > 2100 || r.Month is < 1 or > 12)
        {
            throw new AppException(AppErrorKind.Validation, "seller_goal.period", "Elija un mes válido.");
        }

        // The whole request is rejected if any amount is negative.
        if (r.Goals.Any(g => g.Amount < 0))
        {
            throw new AppException(AppErrorKind.Validation, "seller_goal.amount", "La meta no puede ser negativa.");
        }

        var ids = r.Goals.Select(g => g.SellerId).Distinct().ToList();
        // No DeletedUtc filter is applied here, so goals can still be set for soft-deleted
        // sellers.
        var known = (await data.ListAsync(data.Query<Seller>().Where(s => ids.Contains(s.Id)).Select(s => s.Id), ct)).ToHashSet();
        if (ids.Any(id => !known.Contains(id))) throw AppException.NotFound("seller.not_found", "Uno de los vendedores ya no existe.");

        var current = (await data.ListAsync(data.Query<SellerGoal>().Where(g => g.Year == r.Year && g.Month == r.Month && ids.Contains(g.SellerId)), ct))
            .ToDictionary(g => g.SellerId);

        // When a seller appears more than once, the last entry wins: [X:100, X:200] saves 200.
        foreach (var g in r.Goals.GroupBy(g => g.SellerId).Select(g => g.Last()))
        {
            var goal = current.GetValueOrDefault(g.SellerId);
            // A zero amount removes an existing goal; if there is no goal, it does nothing.
            if (g.Amount <= 0)
            {
                if (goal != null) data.Remove(goal);
            }
            else if (goal == null)
            {
                data.Add(new SellerGoal(g.SellerId, r.Year, r.Month, g.Amount));
            }
            else
            {
                goal.SetAmount(g.Amount);
            }
        }

        audit.Add(new Domain.Auditing.AuditEntry(clock.UtcNow, "sellers.goals", actor.UserId, null, actor.Terminal,
            $"Metas de {r.Month:00}/{r.Year}"));
        // All additions, removals and amount changes are committed in this one save.
        await uow.SaveChangesAsync(ct);

        // The actor already holds sellers.manage, so the permission check in GetGoalsAsync passes.
        return await GetGoalsAsync(actor, r.Year, r.Month, ct);
    }

    private async Task<Dictionary<Guid, string>> BranchNamesAsync(CancellationToken ct)
    {
        // Deleted branches are included so that sellers still assigned to them keep a name.
        var names = await data.ListAsync(data.Query<Domain.Inventory.Branch>().Select(b => new { b.Id, b.Name }), ct);
        return names.ToDictionary(b => b.Id, b => b.Name);
    }

    private static SellerDto ToDto(Seller s, IReadOnlyDictionary<Guid, string> branches)
    {
        var worksAt = s.AllowedBranches;
        // Ids with no known name are dropped from the text; an empty allowed set gives a null
        // list.
        var list = worksAt.Count == 0 ? null : string.Join(", ", worksAt.Select(id => branches.GetValueOrDefault(id)).Where(n => n != null));
        return new SellerDto(s.Id, s.Code, s.Name, s.DocumentNumber, worksAt, list, s.IsActive);
    }
}
