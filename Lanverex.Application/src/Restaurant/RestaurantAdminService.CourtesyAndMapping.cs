using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Restaurant;

/// <summary>Administración del restaurante: zonas, mesas y cocinas.</summary>
public sealed partial class RestaurantAdminService
{
    // ---- Reporte de cortesías ---------------------------------------

    /// <summary>Observabilidad: cada línea de venta marcada como cortesía en el
    /// período, con el motivo con el que se marcó (si quedó registrado).</summary>
    public async Task<IReadOnlyList<CourtesyRowDto>> GetCourtesyReportAsync(
        Actor actor, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        var (start, end) = await RangeAsync(from, to, ct);
        var sales = await db.ListAsync(db.Query<Sale>()
            .Where(s => s.IssuedUtc >= start && s.IssuedUtc < end
                && s.Kind == SaleKind.Sale && s.Lines.Any(l => l.IsCourtesy)), ct);
        var saleIds = sales.Select(s => s.Id).ToList();
        // El motivo vive en la línea de la comanda (la que se envía a cocina),
        // no en la línea de venta. Se cruza por venta + producto, tomando la
        // primera línea de comanda con motivo que coincida.
        var items = await db.ListAsync(db.Query<DiningOrderItem>()
            .Where(i => i.PaidSaleId != null && saleIds.Contains(i.PaidSaleId.Value)
                && i.CourtesyReason != null), ct);
        // Keyed by (sale, product), so two courtesy lines of the same product in one sale both get
        // the first reason found. A missing key gives an empty sequence, so the reason becomes
        // null rather than throwing.
        var reasons = items.ToLookup(i => (i.PaidSaleId!.Value, i.ProductId), i => i.CourtesyReason!);
        // Each courtesy line becomes its own row, and rows are sorted by issue time across all
        // sales.
        return sales.SelectMany(s => s.Lines.Where(l => l.IsCourtesy).Select(l => new CourtesyRowDto(
            s.IssuedUtc, s.Number, l.ProductName, l.Quantity, l.Gross,
            reasons[(s.Id, l.ProductId)].FirstOrDefault(), s.WaiterName, s.UserName)))
            .OrderBy(r => r.IssuedUtc).ToList();
    }

    private async Task<(DateTime start, DateTime end)> RangeAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var b = await reference.BusinessAsync(ct);
        // The end is exclusive: the day after `to`, at local midnight, converted to UTC. With from
        // = to, the range covers that whole local day (00:00 up to the next 00:00), matching the
        // `< end` filter.
        return (clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), b.TimeZoneId),
                clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), b.TimeZoneId));
    }

    // ---- Emparejar el móvil de mesero (local, sin internet) ----------

    /// <summary>Datos para que el móvil se conecte al POS: las direcciones de
    /// red de este equipo y el enlace que las abre solo.</summary>
    public PairingInfoDto GetPairing(Actor actor)
    {
        actor.Require("settings.manage");
        var urls = addresses.LanUrls();
        // With no LAN address found, the link points to localhost.
        var first = urls.FirstOrDefault() ?? "http://localhost:5080";
        // Un código en QR que abre un enlace propio de Lanverex.
        var qr = "lanverex://conectar?url=" + Uri.EscapeDataString(first) + "&modo=tomapedidos";
        return new PairingInfoDto(urls, qr);
    }

    // ---- Zonas y mesas ------------------------------------------------

    private async Task<DiningTable> RequireTableAsync(Guid id, CancellationToken ct) =>
        await db.FirstOrDefaultAsync(db.Query<DiningTable>().Where(t => t.Id == id), ct)
        ?? throw AppException.NotFound("table.not_found", "La mesa no existe.");

    private async Task<bool> TableBusyAsync(Guid tableId, CancellationToken ct)
    {
        // La mesa se busca en memoria entre las comandas abiertas o impresas.
        var open = await db.ListAsync(db.Query<DiningOrder>()
            .Where(o => o.Status == DiningOrderStatus.Open || o.Status == DiningOrderStatus.BillRequested), ct);
        // An order can hold several tables, so the table is busy if any open or printed order
        // lists it.
        return open.Any(o => o.Tables.Contains(tableId));
    }

    private static TableDto ToDto(DiningTable t) => new(t.Id, t.ZoneId, t.Name, t.Seats, (TableShapeKind)t.Shape,
        t.X, t.Y, t.Width, t.Height, t.IsActive, t.WaiterId);

    private async Task RequireWaiterAsync(Guid? waiterId, CancellationToken ct)
    {
        // A null waiter id passes with no query. Inactive or deleted waiters are rejected.
        if (waiterId is Guid id && !await db.AnyAsync(db.Query<Waiter>()
            .Where(w => w.Id == id && w.IsActive && w.DeletedUtc == null), ct))
            throw AppException.NotFound("waiter.not_found", "El mesero elegido ya no existe o está inactivo.");
    }

    // ---- Cocinas y reglas de precio -----------------------------------

    private static StationDto ToDto(KitchenStation s) => new(s.Id, s.Name, s.Printer, s.BackupPrinter, s.PaperWidthMm, s.IsActive, s.SortOrder);

    /// <summary>
    /// For brand rules, brand ids with no entry in `names` are dropped and the rest are sorted and
    /// joined. Other scopes show the target's name, or null when there is no target or it is not
    /// found.
    /// </summary>
    private static PriceRuleDto ToDto(PriceRule r, IReadOnlyDictionary<Guid, string> names, DateTime localNow) => new(
        r.Id, r.Name, (int)r.Scope, r.TargetId,
        r.Scope == PriceRuleScope.Brand
            ? string.Join(", ", r.Brands.Select(b => names.GetValueOrDefault(b)).OfType<string>().Order())
            : r.TargetId is Guid target ? names.GetValueOrDefault(target) : null, (int)r.Kind, r.Value,
        r.DaysMask, r.StartTime, r.EndTime, r.ValidFrom, r.ValidTo, r.IsActive,
        r.IsActiveAt(localNow), r.BuyQuantity, r.PayQuantity, r.Priority, r.Stackable,
        r.Scope == PriceRuleScope.Brand ? r.Brands : null, r.Branches);

    /// <summary>The station each category sends its products to, for the categories that have one.</summary>
    private static async Task<Dictionary<Guid, Guid>> CategoryStationsAsync(IDataStore db, CancellationToken ct) =>
        (await db.ListAsync(db.Query<CategoryKitchenInfo>().Where(c => c.StationId != null), ct))
            .ToDictionary(c => c.CategoryId, c => c.StationId!.Value);

    /// <summary>A product's kitchen settings: its own station, course and modifiers, and the station its category gives it.</summary>
    private static ProductKitchenDto ToDto(Product p, ProductKitchenInfo? info, IReadOnlyDictionary<Guid, string> categories,
        IReadOnlyDictionary<Guid, Guid> categoryStations) =>
        new(p.Id, p.Code, p.Name, p.CategoryId is { } c ? categories.GetValueOrDefault(c) : null, info?.StationId,
            (CourseKind)(info?.Course ?? Course.None), info?.ModifierGroups ?? [], info?.SoldOut ?? false,
            p.CategoryId is { } cid && categoryStations.TryGetValue(cid, out var station) ? station : null, info?.PrepMinutes);

    private static ProductKitchenDto Map(Product p, IReadOnlyDictionary<Guid, Guid> categoryStations,
        IReadOnlyDictionary<Guid, ProductKitchenInfo> kitchen, IReadOnlyDictionary<Guid, string> categories) =>
        ToDto(p, kitchen.GetValueOrDefault(p.Id), categories, categoryStations);

    private sealed class KitchenRow
    {
        public Guid Id { get; init; }
        public Guid? CategoryId { get; init; }
        public Guid? Own { get; init; }
        public Guid? FromCategory { get; init; }
        public string Name { get; init; } = "";
        public string Code { get; init; } = "";
    }
}
