using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Modules;
using Lanverex.Domain.Restaurant;

namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantService
{
    // ── Licencia ────────────────────────────────────────────────────────────

    /// <summary>
    /// El restaurante no es un parámetro: o la licencia lo incluyó o no.
    /// Dejar que un cliente sin pagarlo abra mesas sería regalarle el módulo,
    /// y peor aún — recaudar consumos que no son suyos.
    /// </summary>
    private void RequireModule()
    {
        if (modules.IsEnabled(ModuleKind.Restaurant))
            return;

        throw AppException.Forbidden("module.restaurant",
            "El restaurante no está activo. Si su licencia lo incluye, enciéndalo en Configuración › Ventas y tiquete.");
    }

    // ── Lecturas ────────────────────────────────────────────────────────────

    /// <summary>
    /// Órdenes abiertas o en preparación, de la más antigua a la más nueva.
    /// </summary>
    private async Task<List<DiningOrder>> OpenOrdersAsync(CancellationToken ct) =>
        [.. await data.ListAsync(
            data.Query<DiningOrder>()
                .Where(o => o.Status == DiningOrderStatus.Open || o.Status == DiningOrderStatus.BillRequested)
                .OrderBy(o => o.OpenedUtc),
            ct)];

    private async Task<DiningOrder> RequireOrderAsync(Guid id, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<DiningOrder>().Where(o => o.Id == id), ct)
        ?? throw AppException.NotFound("order.not_found", "La cuenta no existe.");

    private async Task<DiningTable> RequireTableAsync(Guid id, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<DiningTable>().Where(t => t.Id == id), ct)
        ?? throw AppException.NotFound("table.not_found", "La mesa no existe.");

    /// <summary>
    /// Una mesa solo tiene una cuenta abierta. Traer los comensales a otra
    /// mesa es pasarles los platos.
    /// </summary>
    private async Task EnsureTableFreeAsync(DiningTable table, Guid exceptOrderId, CancellationToken ct)
    {
        // The excluded order id lets an order check its own tables without conflicting with
        // itself.
        if ((await OpenOrdersAsync(ct)).Any(o => o.Id != exceptOrderId && o.Tables.Contains(table.Id)))
            throw AppException.Conflict("table.occupied",
                $"La mesa {table.Name} tiene otra cuenta abierta. Traslade los productos en lugar de unirlas.");
    }

    /// <summary>
    /// Where a change to an order happens (the actor's open register, session and branch), its
    /// waiter, the lines it touches with their amount, and the reason, for the audit entries of
    /// the dining room.
    /// </summary>
    private async Task<AuditContext> OrderAuditAsync(Actor actor, DiningOrder order,
        IReadOnlyList<(DiningOrderItem Item, decimal Quantity)> items, string? reason, CancellationToken ct,
        decimal? value = null)
    {
        var place = await AuditPlaces.ForAsync(data, null, actor.UserId, ct);
        var lines = items.Select(x => new AuditItem(null, x.Item.ProductName, x.Quantity, x.Item.UnitPrice,
            Math.Round(x.Quantity * x.Item.UnitPrice, 2))).ToList();
        return place.Context(order.WaiterId, order.WaiterName, value ?? lines.Sum(l => l.Total),
            $"Cuenta {order.DailyNumber}", reason, order.LastPreBillUtc is not null, lines);
    }

    private async Task<int> NextDailyNumberAsync(CancellationToken ct)
    {
        BusinessProfile b = await reference.BusinessAsync(ct);
        // The day is taken in the business time zone, then its local midnight is turned back into
        // UTC for the query.
        DateTime dia = clock.ToLocal(clock.UtcNow, b.TimeZoneId).Date;
        DateTime start = clock.LocalToUtc(dia, b.TimeZoneId);

        // Orders of any status opened since local midnight count, so with four opened today the
        // next number is 5.
        int today = await data.CountAsync(data.Query<DiningOrder>().Where(o => o.OpenedUtc >= start), ct);
        return today + 1;
    }

    // ── Los modificadores ───────────────────────────────────────────────────

    /// <summary>
    /// De qué grupos se eligió, y cuánto vale. Si el producto no tiene
    /// modificadores y aun así llegan ids, o llegan de otro grupo, se rechaza:
    /// un cliente de caja podría mandarlos a mano y el extra se cobraría
    /// sin aparecer en la cuenta.
    /// </summary>
    private async Task<(string? Text, string? Ids, decimal Extra)> ResolveModifiersAsync(
        Product product, ProductKitchenInfo? kitchen,
        IReadOnlyList<Guid> optionIds, IReadOnlyList<Guid> halfIds, CancellationToken ct)
    {
        IReadOnlyList<Guid> groupIds = kitchen?.ModifierGroups ?? [];

        if (groupIds.Count == 0)
        {
            if (optionIds.Count > 0 || halfIds.Count > 0)
                throw new AppException(AppErrorKind.Validation, "modifier.not_allowed",
                    $"{product.Name} no tiene modificadores.");
            return (null, null, 0m);
        }

        // Inactive groups are left out, so their options fall through to the leftover check.
        List<ModifierGroup> all = [.. await data.ListAsync(data.Query<ModifierGroup>().Where(g => groupIds.Contains(g.Id) && g.IsActive), ct)];
        // Groups keep the order the product lists them in, which sets the order of the label and
        // id text.
        List<ModifierGroup> groups = [.. all.OrderBy(g => groupIds.ToList().IndexOf(g.Id))];

        // Mitad y mitad pertenece a un grupo concreto.
        ModifierGroup? halvesGroup = null;

        if (halfIds.Count > 0)
        {
            halvesGroup = groups.FirstOrDefault(g =>
                g.AllowsHalves && halfIds.All(id => g.Options.Any(o => o.Id == id && o.IsActive)));

            // Halves need exactly two distinct ids, both active options of one group that allows
            // halves; the first such group in product order is used.
            if (halfIds.Count != 2 || halfIds[0] == halfIds[1] || halvesGroup is null)
                throw new AppException(AppErrorKind.Validation, "modifier.halves",
                    "Para mitad y mitad elija dos opciones distintas del mismo grupo.");
        }

        var chosen = new List<(string Label, string Id, decimal Price)>();
        // Half ids are pre-consumed so the final leftover check does not reject them; they were
        // already validated against the halves group above.
        var consumed = new HashSet<Guid>(halfIds);

        foreach (ModifierGroup g in groups)
        {
            if (ReferenceEquals(g, halvesGroup))
            {
                // Un encargo entero en este grupo no admite también mitades: se
                // mandaría pagar el producto entero y al tiempo la mitad extra.
                if (optionIds.Any(id => g.Options.Any(o => o.Id == id)))
                    throw new AppException(AppErrorKind.Validation, "modifier.halves",
                        $"En «{g.Name}» elija entera o mitad y mitad, no las dos.");

                ModifierOption first = g.Options.Single(o => o.Id == halfIds[0]);
                ModifierOption second = g.Options.Single(o => o.Id == halfIds[1]);
                decimal extra = g.HalvesPrice(first.Price, second.Price);

                // Each half is recorded as "id*0.5", and the extra appears in the label only when
                // positive.
                chosen.Add(($"½ {first.Name} / ½ {second.Name}" + (extra > 0 ? $" (+{extra:N0})" : ""),
                            $"{first.Id}*0.5,{second.Id}*0.5", extra));
                continue;
            }

            List<(ModifierOption Option, int Add)> picked =
            [..
                g.Options
                    .Where(o => o.IsActive && optionIds.Contains(o.Id))
                    .OrderBy(o => o.SortOrder)
                    .Select(o => (o, g.Kind == ModifierKind.Remove ? 1 : optionIds.Count(id => id == o.Id)))
            ];
            int selected = picked.Sum(p => p.Add);

            // Minimums apply even when nothing was sent, so a required group rejects an empty
            // selection.
            if (selected < g.MinSelect)
                throw new AppException(AppErrorKind.Validation, "modifier.required",
                    $"Elija {(g.MinSelect == 1 ? "una opción" : $"{g.MinSelect} opciones")} de «{g.Name}».");

            if (selected > g.MaxSelect)
                throw new AppException(AppErrorKind.Validation, "modifier.max",
                    $"En «{g.Name}» se pueden elegir máximo {g.MaxSelect}.");

            consumed.UnionWith(picked.Select(p => p.Option.Id));

            foreach (var (o, add) in picked)
            {
                string name = add > 1 ? $"{add}× {o.Name}" : o.Name;
                decimal extras = o.Price * add;

                // Remove options are labelled with the "SIN " prefix, added only if missing, and
                // never show a price in the label.
                chosen.Add((g.Kind == ModifierKind.Remove && !o.Name.StartsWith("SIN ", StringComparison.Ordinal)
                                ? $"SIN {o.Name}"
                                : extras > 0 ? $"{name} (+{extras:N0})" : name,
                            add > 1 ? $"{o.Id}*{add}" : o.Id.ToString(),
                            extras));
            }
        }

        // Any id not consumed by an active option of one of this product's active groups is
        // rejected, including options of inactive groups or groups the product lacks.
        if (optionIds.Except(consumed).Any())
            throw new AppException(AppErrorKind.Validation, "modifier.invalid",
                "Una de las opciones elegidas no aplica a este producto.");

        // Nothing chosen returns the same empty result as a product without modifier groups.
        return chosen.Count == 0
            ? (null, null, 0m)
            : (string.Join(", ", chosen.Select(p => p.Label)),
               string.Join(',', chosen.Select(p => p.Id)),
               chosen.Sum(p => p.Price));
    }

    /// <summary>
    /// Lo que muestran los pinchos: modificadores y nota, separados por «·».
    /// </summary>
    private static string? Describe(DiningOrderItem i)
    {
        List<string> parts = new[] { i.Modifiers, i.Note }
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();

        // Returns null when both the modifiers and the note are blank.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>Cantidad sin decimales sobrantes: «2» y no «2.000».</summary>
    internal static string Qty(decimal q) =>
        q == decimal.Truncate(q) ? q.ToString("0") : q.ToString("0.###");

    /// <summary>
    /// «MESA 1+3» para venta en mesa; sin mesa, la etiqueta del tipo de cuenta.
    /// </summary>
    private async Task<string> LabelAsync(DiningOrder order, CancellationToken ct)
    {
        // Orders without a main table skip the table-name lookup.
        if (order.MainTableId is null)
            return KindLabel(order);

        Dictionary<Guid, string> names = await TableNamesAsync([order], ct);
        return Label(order, names);
    }

    /// <summary>
    /// Las mesas unidas se leen juntas: «MESA 1+3».
    /// </summary>
    internal static string Label(DiningOrder order, IReadOnlyDictionary<Guid, string> tableNames)
    {
        // Every joined table is listed in stored order; a table with no known name shows "?".
        return order.MainTableId is not null
            ? "MESA " + string.Join("+", order.Tables.Select(i => tableNames.GetValueOrDefault(i, "?")))
            : KindLabel(order);
    }

    private OrderSummaryDto Summary(DiningOrder o, IReadOnlyDictionary<Guid, string> tableNames) =>
        new(o.Id, (OrderKind)o.Kind, o.DailyNumber,
            o.MainTableId is not null
                ? "MESA " + tableNames.GetValueOrDefault(o.MainTableId.Value, "?")
                : KindLabel(o),
            o.Guests, o.WaiterName, o.OpenedUtc, (OrderState)o.Status, o.Total, o.Items.Count(i => i.IsWaitingPickup));

    private static ZoneDto ToDto(DiningZone z) => new(z.Id, z.Name, z.SortOrder, z.IsActive);

    /// <summary>
    /// Con o sin mesa asignada. El nombre de la mesa se resuelve al vuelo
    /// porque puede cambiar. Las ventas asociadas se incluyen si se pasan.
    /// </summary>
    internal static ReservationDto ToDto(
        Reservation r, IReadOnlyDictionary<Guid, string> tables,
        IReadOnlyList<ReservationSaleDto>? sales = null) =>
        new(r.Id, r.Name, r.Phone, r.Guests, r.StartUtc, r.TableId,
            r.TableId is { } t ? tables.GetValueOrDefault(t) : null, r.Notes, (int)r.Status, sales);

    private async Task<HashSet<Guid>> CategoryProductsAsync(
        IEnumerable<Guid> productIds, System.Linq.Expressions.Expression<Func<CategoryKitchenInfo, bool>> rule, CancellationToken ct)
    {
        var categories = await data.ListAsync(data.Query<CategoryKitchenInfo>().Where(rule).Select(c => c.CategoryId), ct);
        // With no matching category the product query is skipped and an empty set is returned.
        if (categories.Count == 0) return [];

        var ids = productIds.Distinct().ToList();

        return (await data.ListAsync(
                data.Query<Product>()
                    .Where(p => ids.Contains(p.Id) && p.CategoryId != null && categories.Contains(p.CategoryId.Value))
                    .Select(p => p.Id), ct))
            .ToHashSet();
    }

    private async Task<string?> ZoneNameAsync(DiningOrder order, CancellationToken ct)
    {
        if (order.MainTableId is not { } main)
            return null;  // sin mesa no hay zona

        // A missing table or a table without a zone both give no zone name.
        if (await data.FirstOrDefaultAsync(
                data.Query<DiningTable>().Where(t => t.Id == main).Select(t => (Guid?)t.ZoneId), ct) is not { } z)
            return null;

        return await data.FirstOrDefaultAsync(
            data.Query<DiningZone>().Where(x => x.Id == z).Select(x => x.Name), ct);
    }
}
