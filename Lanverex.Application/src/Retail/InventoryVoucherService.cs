/*
 * Registers, reads, lists and reports inventory vouchers that move stock into or out of a
 * warehouse. RegisterAsync validates the request, then in one transaction resolves the warehouse,
 * draws a number from the in or out series, records each line as a signed stock movement through
 * InventoryService, removes any referenced held document, adds the voucher and an audit entry, and
 * saves. It then reloads the voucher through GetAsync. ListAsync and ReportAsync share
 * FilteredAsync, which limits vouchers to the actor's sites and direction and turns local business
 * days into a UTC range.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Users;
using VoucherConcept = Lanverex.Contracts.VoucherConcept;
using VoucherDirection = Lanverex.Contracts.VoucherDirection;

namespace Lanverex.Application.Retail;

/// <summary>Inventory vouchers: stock entries and exits, each voucher an audited header + lines that move stock through InventoryService in one transaction, with their own document series.</summary>
public sealed class InventoryVoucherService(
    IDataStore data, IUnitOfWork uow, ITransactionRunner tx, INumberAllocator numbers, IAuditLog audit, IClock clock,
    ReferenceData reference, InventoryService inventory, SiteScope sites)
{
    private readonly IDataStore _data = data;
    private readonly IUnitOfWork _uow = uow;
    private readonly ITransactionRunner _tx = tx;
    private readonly INumberAllocator _numbers = numbers;
    private readonly IAuditLog _audit = audit;
    private readonly IClock _clock = clock;
    private readonly ReferenceData _reference = reference;
    private readonly InventoryService _inventory = inventory;
    private readonly SiteScope _sites = sites;

    /// <summary>Register an "ENTRADA"/"EGRESO" voucher and move stock in the same transaction; returns the registered voucher.</summary>
    public async Task<VoucherDto> RegisterAsync(Actor actor, VoucherRequest request, CancellationToken ct = default)
    {
        // The permission check runs before any validation or data access, so an unauthorised actor
        // learns nothing about the request.
        actor.Require("inventory.manage");
        if (request.Lines.Count == 0) throw new AppException(AppErrorKind.Validation, "voucher.empty", "Agregue al menos un producto.");
        // The concept's own direction must equal the requested one; for example, a concept that
        // VoucherConcepts treats as an entry, sent with direction Out, is rejected here.
        if (VoucherConcepts.IsIn(request.Concept) != (request.Direction == VoucherDirection.In))
            throw new AppException(AppErrorKind.Validation, "voucher.concept", "El concepto no corresponde al tipo de comprobante.");
        var isIn = request.Direction == VoucherDirection.In;
        // The transaction lambda yields only the new id, and the DTO is built afterwards from what
        // was saved.
        var id = await _tx.RunAsync(async () =>
        {
            // Without a warehouse in the request, the actor's default warehouse is used.
            var warehouseId = request.WarehouseId ?? await _inventory.DefaultWarehouseForAsync(actor, ct);
            // The site check also applies when the warehouse came from the actor's default, not
            // only when the request named one.
            await _sites.RequireWarehouseAsync(actor, warehouseId, ct);
            // The series follows the direction, and the same number becomes the movement document
            // number, the voucher number and part of the audit text.
            var number = await _numbers.NextAsync(isIn ? SeriesKind.StockIn : SeriesKind.StockOut, ct);
            var voucher = new InventoryVoucher((Domain.Inventory.VoucherDirection)request.Direction, number, _clock.UtcNow, (Domain.Inventory.VoucherConcept)request.Concept, request.Notes, warehouseId, actor.UserId);
            // Label plus trimmed notes; for example, label "Merma" with notes "  rota " gives
            // "Merma: rota", and blank notes give just "Merma".
            var reason = $"{VoucherConcepts.Label(request.Concept)}{(string.IsNullOrWhiteSpace(request.Notes) ? "" : ": " + request.Notes.Trim())}";
            foreach (var line in request.Lines)
            {
                // Lines are checked one at a time inside the transaction, so a bad line can throw
                // after earlier lines already recorded their movements in it.
                if (line.Quantity <= 0) throw new AppException(AppErrorKind.Validation, "voucher.quantity", "Las cantidades deben ser mayores que cero.");
                var product = await _inventory.RequireProductAsync(line.ProductId, ct);
                if (!product.TrackStock) throw new AppException(AppErrorKind.Validation, "voucher.no_stock", $"{product.Name} no controla inventario.");
                // An "In" voucher records what the stock cost; an "Out" voucher passes none and takes the cost the movement reports.
                var unitCost = isIn ? line.UnitCost ?? product.Cost : (decimal?)null;
                // Quantity is signed by direction; an exit of 5 units is recorded as -5 with
                // MovementType.VoucherOut.
                var stock = await _inventory.RecordAsync(product, warehouseId, isIn ? MovementType.VoucherIn : MovementType.VoucherOut,
                    isIn ? line.Quantity : -line.Quantity, unitCost, number, documentId: voucher.Id, reason: reason, userId: actor.UserId, ct: ct,
                    new StockOptions(line.LotNumber, line.ExpiresOn, null, line.Serials, null, null, null, null, null));
                // An entry keeps the request or product cost; an exit, having passed null, stores
                // the unit cost that RecordAsync reports on the returned stock.
                voucher.AddLine(product, line.Quantity, unitCost ?? stock.UnitCost, line.LotNumber);
            }
            // A voucher seeded from a held document removes it in the same transaction.
            if (request.HeldId is { } heldId && await _data.FirstOrDefaultAsync(_data.Query<HeldDocument>().Where(h => h.Id == heldId), ct) is { } held) _data.Remove(held);
            _data.Add(voucher);
            _audit.Add(new AuditEntry(_clock.UtcNow, "inventory.adjusted", actor.UserId, null, actor.Terminal, $"{number} {reason}"));
            // A single save persists the voucher, its lines, the held-document removal and the
            // audit entry together.
            await _uow.SaveChangesAsync(ct);
            return voucher.Id;
        }, ct);
        return await GetAsync(id, ct);
    }

    /// <summary>
    /// This overload loads first and then checks the voucher's warehouse against the actor; the
    /// Guid-only overload below does no site check.
    /// </summary>
    public async Task<VoucherDto> GetAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        var dto = await GetAsync(id, ct);
        await _sites.RequireWarehouseAsync(actor, dto.WarehouseId, ct);
        return dto;
    }

    public async Task<VoucherDto> GetAsync(Guid id, CancellationToken ct = default)
    {
        // A missing voucher throws NotFound before any name lookups are loaded.
        var v = await _data.FirstOrDefaultAsync(_data.Query<InventoryVoucher>().Where(x => x.Id == id), ct) ?? throw AppException.NotFound("voucher.not_found", "Comprobante no encontrado.");
        var users = await UsersAsync(ct);
        var warehouses = await WarehousesAsync(ct);
        return ToDto(v, users, warehouses);
    }

    public async Task<PagedResult<VoucherDto>> ListAsync(Actor actor, VoucherQuery query, CancellationToken ct = default)
    {
        var q = await FilteredAsync(actor, query.Direction, query.From, query.To, query.WarehouseId, ct);
        // The concept is compared as an int, the same way the direction is in FilteredAsync.
        if (query.Concept is { } c) { var want = (int)c; q = q.Where(v => (int)v.Concept == want); }
        // Number and product name or code are matched against the upper-cased term, while notes
        // are matched against the trimmed term as typed.
        if (!string.IsNullOrWhiteSpace(query.Search)) { var s = query.Search.Trim(); var upper = s.ToUpperInvariant(); q = q.Where(v => v.Number.Contains(upper) || (v.Notes != null && v.Notes.Contains(s)) || v.Lines.Any(l => l.ProductName.Contains(upper) || l.ProductCode.Contains(upper))); }
        // The total is counted before paging so it reflects every matching voucher.
        var total = await _data.CountAsync(q, ct);
        // Newest first; a negative Skip becomes 0 and Take is clamped, so Take 0 becomes 1 and
        // Take 1000 becomes 500.
        var rows = await _data.ListAsync(q.OrderByDescending(v => v.OccurredUtc).Skip(Math.Max(0, query.Skip)).Take(Math.Clamp(query.Take, 1, 500)), ct);
        var users = await UsersAsync(ct);
        var warehouses = await WarehousesAsync(ct);
        return new PagedResult<VoucherDto>(rows.Select(v => ToDto(v, users, warehouses)).ToList(), total);
    }

    /// <summary>Totals over a date range (both days inclusive, swapped when reversed), grouped by concept and by product. A null <paramref name="warehouseId"/> spans every warehouse.</summary>
    public async Task<VoucherReportDto> ReportAsync(Actor actor, VoucherDirection direction, DateOnly from, DateOnly to, Guid? warehouseId, CancellationToken ct = default)
    {
        // A reversed range such as 10th to 3rd is swapped to 3rd to 10th instead of returning
        // nothing.
        if (to < from) (from, to) = (to, from);
        var q = await FilteredAsync(actor, direction, from, to, warehouseId, ct);
        // The whole filtered set is loaded, and all grouping below runs in memory.
        var vouchers = await _data.ListAsync(q, ct);
        var lines = vouchers.SelectMany(v => v.Lines).ToList();
        // Per concept: voucher count, summed line quantities and summed voucher totals, largest
        // total first.
        var byConcept = vouchers.GroupBy(v => v.Concept).Select(g => new VoucherConceptTotalDto((VoucherConcept)g.Key, g.Count(), g.SelectMany(v => v.Lines).Sum(l => l.Quantity), g.Sum(v => v.Total))).OrderByDescending(x => x.Total).ToList();
        // Lines are grouped by product id, taking the code and name from the first line in each
        // group.
        var byProduct = lines.GroupBy(l => l.ProductId).Select(g => new VoucherProductTotalDto(g.Key, g.First().ProductCode, g.First().ProductName, g.Sum(l => l.Quantity), g.Sum(l => l.Total))).OrderByDescending(x => x.Total).ToList();
        return new VoucherReportDto(direction, from, to, vouchers.Count, lines.Sum(l => l.Quantity), vouchers.Sum(v => v.Total), byConcept, byProduct);
    }

    /// <summary>The number the next posted voucher will get (format preview).</summary>
    public async Task<NextNumberDto> PeekNumberAsync(VoucherDirection direction, CancellationToken ct = default)
    {
        // Reads the series without allocating, so repeated previews show the same number.
        var kind = direction == VoucherDirection.In ? SeriesKind.StockIn : SeriesKind.StockOut;
        var s = await _data.FirstOrDefaultAsync(_data.Query<DocumentSeries>().Where(x => (int)x.Kind == (int)kind), ct);
        // When no series row exists yet, a fixed first number is shown for each direction.
        return new NextNumberDto(s?.Format(s.NextNumber) ?? (direction == VoucherDirection.In ? "IN-000001" : "EG-000001"));
    }

    /// <summary>Vouchers in the requested direction within the actor's sites; dates and warehouse narrow it further.</summary>
    private async Task<IQueryable<InventoryVoucher>> FilteredAsync(Actor actor, VoucherDirection direction, DateOnly? from, DateOnly? to, Guid? warehouseId, CancellationToken ct)
    {
        // An explicit warehouse outside the actor's sites fails before any query is built.
        if (warehouseId is { } w) await _sites.RequireWarehouseAsync(actor, w, ct);
        // Days are local to the business time zone; the "to" day is inclusive.
        var profile = await _reference.BusinessAsync(ct);
        // Compared as ints: EF cannot turn a contract enum into the domain one.
        var dir = (int)direction;
        var q = (await _sites.ForAsync(actor, ct)).Of(_data.Query<InventoryVoucher>()).Where(v => (int)v.Direction == dir);
        // The start is local midnight of the "from" day converted to UTC.
        if (from is { } f) { var start = _clock.LocalToUtc(f.ToDateTime(TimeOnly.MinValue), profile.TimeZoneId); q = q.Where(v => v.OccurredUtc >= start); }
        // The end is exclusive midnight of the following day; for "to" = the 10th, vouchers must
        // fall before local midnight starting the 11th.
        if (to is { } t) { var end = _clock.LocalToUtc(t.AddDays(1).ToDateTime(TimeOnly.MinValue), profile.TimeZoneId); q = q.Where(v => v.OccurredUtc < end); }
        if (warehouseId is { } wh) q = q.Where(v => v.WarehouseId == wh);
        return q;
    }

    /// <summary>
    /// Loads every user's display name on each call; ToDto shows an empty string for ids not found
    /// here.
    /// </summary>
    private async Task<Dictionary<Guid, string>> UsersAsync(CancellationToken ct) =>
        (await _data.ListAsync(_data.Query<User>().Select(u => new { u.Id, Name = u.DisplayName }), ct)).ToDictionary(u => u.Id, u => u.Name);

    /// <summary>
    /// Loads every warehouse name on each call, with the same empty-string fallback in ToDto.
    /// </summary>
    private async Task<Dictionary<Guid, string>> WarehousesAsync(CancellationToken ct) =>
        (await _data.ListAsync(_data.Query<Warehouse>().Select(w => new { w.Id, Name = w.Name }), ct)).ToDictionary(w => w.Id, w => w.Name);

    /// <summary>
    /// Enums convert to contract types through int, and lines come out in LineNo order.
    /// </summary>
    private static VoucherDto ToDto(InventoryVoucher v, Dictionary<Guid, string> users, Dictionary<Guid, string> warehouses) =>
        new(v.Id, (VoucherDirection)(int)v.Direction, v.Number, v.OccurredUtc, (VoucherConcept)(int)v.Concept, v.Notes,
            v.WarehouseId, warehouses.GetValueOrDefault(v.WarehouseId, ""), users.GetValueOrDefault(v.UserId, ""), v.Total,
            v.Lines.OrderBy(l => l.LineNo).Select(l => new VoucherLineDto(l.ProductId, l.ProductCode, l.ProductName, l.Quantity, l.UnitCost, l.Total, l.LotNumber)).ToList());
}
