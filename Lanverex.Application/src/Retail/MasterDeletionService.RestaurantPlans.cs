using Lanverex.Application.Abstractions;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

/// <summary>
/// Borrado seguro de los "maestros": mesas, zonas, estaciones, reservas,
/// reglas de precio, cupones, grupos de opciones de la carta y usuarios.
///
/// Cada plan junta lo que impide el borrado y la forma de aplicarlo:
///
///  1. ELIMINADO BLANDO: el maestro ya tiene movimiento (un cupón usado,
///     una mesa con cuentas o reservas, una estación con comandas, un usuario).
///     La fila queda para el historial y se oculta.
///  2. REBOTE: el registro no tiene por qué quedarse (un precio especial, un
///     grupo de opciones, una mesa que nunca se usó) y se borra de verdad,
///     recogiendo su maleza:
///       • grupo de opciones → se quita de los platos de la carta;
///       • usuario → se borran también sus huellas digitales.
///  3. BLOQUEO: lo que está en uso operativo (cuentas abiertas, comandas sin
///     imprimir, turnos de caja abiertos) impide el borrado.
/// </summary>
public sealed partial class MasterDeletionService
{
    private async Task<Plan> UserPlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // A user who is already soft-deleted is reported as not found.
        var user = await data.FirstOrDefaultAsync(data.Query<User>().Where(u => u.Id == id && u.DeletedUtc == null), ct)
                   ?? throw AppException.NotFound("user.not_found", "Usuario no encontrado.");

        var blockers = new List<string>();
        // This blocks deleting one's own account, whatever the role.
        if (user.Id == actor.UserId)
            blockers.Add("no puede eliminar su propio usuario");

        // Si este usuario es de los que administran usuarios, que quede al menos otro.
        if (user.IsActive)
        {
            var allRoles = (await roles.ListAsync(ct)).ToDictionary(r => r.Id);
            var others = await data.ListAsync(data.Query<User>()
                .Where(u => u.Id != id && u.IsActive && u.DeletedUtc == null), ct);
            // This only blocks when the user being deleted can manage users and no other active,
            // undeleted user can. A user whose RoleId is missing from the role list counts as
            // unable to manage users.
            if (allRoles.TryGetValue(user.RoleId, out var role) && role.Has("users.manage") &&
                !others.Any(u => allRoles.TryGetValue(u.RoleId, out var r) && r.Has("users.manage")))
                blockers.Add("es el último usuario activo que puede administrar usuarios");
        }

        if (await data.AnyAsync(data.Query<Lanverex.Domain.Cash.CashSession>().Where(s => s.OpenedById == id && s.Status == Lanverex.Domain.Cash.CashSessionStatus.Open), ct))
            blockers.Add("tiene un turno de caja abierto; ciérrelo primero");
        if (await data.AnyAsync(data.Query<Lanverex.Domain.Restaurant.DiningOrder>()
                .Where(o => o.WaiterId == id && (o.Status == Lanverex.Domain.Restaurant.DiningOrderStatus.Open || o.Status == Lanverex.Domain.Restaurant.DiningOrderStatus.BillRequested)), ct))
            blockers.Add("tiene cuentas de mesa abiertas; páselas a otro mesero");
        if (await data.AnyAsync(data.Query<Lanverex.Domain.Payroll.Employee>().Where(e => e.UserId == id && e.IsActive), ct))
            blockers.Add("está ligado a un empleado activo de nómina");

        // Users always keep history. No branch ever hard-removes the user row.
        return new Plan(user.DisplayName, blockers, KeepsHistory: true, Apply: async () =>
        {
            // A new Guid on every deletion keeps this tag distinct across deleted users. The same
            // value is passed for both tag arguments.
            var tag = $"eliminado:{Guid.NewGuid():N}";
            user.MarkDeleted(actor.UserId, clock.UtcNow, tag, tag);

            // Sus huellas dejan de servir para entrar; el trabajo del usuario queda.
            foreach (var fp in await data.ListAsync(data.Query<UserFingerprint>()
                         .Where(f => f.UserId == id), ct))
                data.Remove(fp);
        });
    }

    private async Task<Plan> ModifierGroupPlanAsync(Guid id, CancellationToken ct)
    {
        // There is no DeletedUtc filter here. Option groups are always removed outright.
        var group = await data.FirstOrDefaultAsync(data.Query<Lanverex.Domain.Restaurant.ModifierGroup>().Where(g => g.Id == id), ct)
                    ?? throw AppException.NotFound("modifier.not_found", "Grupo de opciones no encontrado.");

        var blockers = new List<string>();
        var optionIds = group.Options.Select(o => o.Id.ToString()).ToList();

        // Una cuenta de mesa abierta con un plato que escogió una de estas opciones.
        var openOrders = data.Query<Lanverex.Domain.Restaurant.DiningOrder>()
            .Where(o => o.Status == Lanverex.Domain.Restaurant.DiningOrderStatus.Open
                        || o.Status == Lanverex.Domain.Restaurant.DiningOrderStatus.BillRequested)
            .Select(o => o.Id);
        // openOrders is still a query, not a list, so it runs as a subquery inside this one. Only
        // items on Open or Sent orders are read.
        var usedByOpen = await data.ListAsync(data.Query<Lanverex.Domain.Restaurant.DiningOrderItem>()
            .Where(i => i.ModifierIds != null && openOrders.Contains(i.OrderId))
            .Select(i => i.ModifierIds), ct);
        // ModifierIds holds option ids as strings, which is why optionIds was built with ToString.
        // Any single shared id is enough to block.
        if (usedByOpen.Any(ids => optionIds.Any(ids!.Contains)))
            blockers.Add("hay una cuenta de mesa abierta con un plato que tiene una de sus opciones; cóbrela o quite el plato primero");

        // Platos de la carta que ofrecen este grupo: se libran de él en automático,
        // sin perder su estación, plato de fuerza ni tiempo de preparación.
        var key = id.ToString();
        var dishes = await data.ListAsync(data.Query<Lanverex.Domain.Restaurant.ProductKitchenInfo>()
            .Where(k => k.ModifierGroupIds != null && k.ModifierGroupIds.Contains(key)), ct);

        return new Plan(group.Name, blockers, KeepsHistory: false, Apply: () =>
        {
            // Each dish is rewritten without this group, with its other settings unchanged, before
            // the group itself is removed.
            foreach (var kitchen in dishes)
                kitchen.Update(kitchen.StationId, kitchen.Course,
                    kitchen.ModifierGroups.Where(g => g != id).ToList(), kitchen.PrepMinutes);
            // HousekeepingCount reports how many dishes lose the group.
            data.Remove(group);
            return Task.CompletedTask;
        }, ProductCount: dishes.Count);
    }

    private async Task<Plan> ZonePlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var zone = await data.FirstOrDefaultAsync(data.Query<Lanverex.Domain.Restaurant.DiningZone>()
            .Where(z => z.Id == id && z.DeletedUtc == null), ct)
            ?? throw AppException.NotFound("zone.not_found", "La zona no existe.");

        var blockers = new List<string>();
        // Only zones that are not soft-deleted count as another zone.
        if (!await data.AnyAsync(data.Query<Lanverex.Domain.Restaurant.DiningZone>()
                .Where(z => z.Id != id && z.DeletedUtc == null), ct))
            blockers.Add("es la única zona; el plano de mesas necesita al menos una (cámbiele el nombre si no le sirve)");

        // Cada mesa de la zona sigue su propio rebote: la que nunca se usó se
        // va, la que tiene movimiento se retira sola. Zona+mesas son un solo
        // borrado.
        var tables = await data.ListAsync(data.Query<Lanverex.Domain.Restaurant.DiningTable>()
            .Where(t => t.ZoneId == id && t.DeletedUtc == null), ct);
        var plans = new List<Plan>();
        foreach (var table in tables)
            plans.Add(await TablePlanAsync(actor, table.Id, ct));

        // Identical messages are merged, for example from two tables with the same name. Each
        // table's own blockers already name the table.
        blockers.AddRange(plans.SelectMany(p => p.Blockers).Distinct());
        var keeps = plans.Any(p => p.KeepsHistory);

        return new Plan(zone.Name, blockers, KeepsHistory: keeps, Apply: async () =>
        {
            foreach (var plan in plans)
                await plan.Apply();
            // A single table that keeps history is enough to keep the zone row too, so the zone
            // stays as a valid parent. The zone is hidden or removed only after every table plan
            // has run.
            if (keeps)
                zone.MarkDeleted(actor.UserId, clock.UtcNow);
            else
                data.Remove(zone);
        }, ProductCount: tables.Count);
    }

    private async Task<Plan> TablePlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var table = await data.FirstOrDefaultAsync(data.Query<Lanverex.Domain.Restaurant.DiningTable>()
            .Where(t => t.Id == id && t.DeletedUtc == null), ct)
            ?? throw AppException.NotFound("table.not_found", "La mesa no existe.");

        var key = id.ToString();
        var blockers = new List<string>();

        // TableIds stores ids as strings, so the match uses the string form of the Guid. Both Open
        // and Sent count as an open account.
        if (await data.AnyAsync(data.Query<Lanverex.Domain.Restaurant.DiningOrder>()
                .Where(o => (o.Status == Lanverex.Domain.Restaurant.DiningOrderStatus.Open
                             || o.Status == Lanverex.Domain.Restaurant.DiningOrderStatus.BillRequested)
                            && o.TableIds != null && o.TableIds.Contains(key)), ct))
            blockers.Add($"la mesa {table.Name} tiene una cuenta abierta; cóbrela o pásela a otra mesa");
        if (await data.AnyAsync(data.Query<Lanverex.Domain.Restaurant.Reservation>()
                .Where(r => r.TableId == id && r.Status == Lanverex.Domain.Restaurant.ReservationStatus.Pending), ct))
            blockers.Add($"la mesa {table.Name} tiene reservas pendientes; páselas a otra mesa");

        // Any order or reservation that ever pointed at the table counts here, in any status. Only
        // a table with no such rows at all is hard-removed.
        var referenced = await data.AnyAsync(data.Query<Lanverex.Domain.Restaurant.DiningOrder>()
            .Where(o => o.TableIds != null && o.TableIds.Contains(key)), ct)
            || await data.AnyAsync(data.Query<Lanverex.Domain.Restaurant.Reservation>()
            .Where(r => r.TableId == id), ct);

        return new Plan(table.Name, blockers, KeepsHistory: referenced, () =>
        {
            if (referenced)
                table.MarkDeleted(actor.UserId, clock.UtcNow);
            else
                data.Remove(table);
            return Task.CompletedTask;
        });
    }

    private async Task<Plan> StationPlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var station = await data.FirstOrDefaultAsync(data.Query<Lanverex.Domain.Restaurant.KitchenStation>()
            .Where(s => s.Id == id && s.DeletedUtc == null), ct)
            ?? throw AppException.NotFound("station.not_found", "La estación no existe.");

        var blockers = new List<string>();
        // Only stations that are not soft-deleted count as another station.
        if (!await data.AnyAsync(data.Query<Lanverex.Domain.Restaurant.KitchenStation>()
                .Where(s => s.Id != id && s.DeletedUtc == null), ct))
            blockers.Add("es la única estación; desactívela si el negocio no usa cocina");

        var openOrders = data.Query<Lanverex.Domain.Restaurant.DiningOrder>()
            .Where(o => o.Status == Lanverex.Domain.Restaurant.DiningOrderStatus.Open
                        || o.Status == Lanverex.Domain.Restaurant.DiningOrderStatus.BillRequested)
            .Select(o => o.Id);
        // Items already Served do not block, even on an open account. This check only looks at
        // open or sent accounts.
        if (await data.AnyAsync(data.Query<Lanverex.Domain.Restaurant.DiningOrderItem>()
                .Where(i => i.StationId == id && openOrders.Contains(i.OrderId)
                            && i.Status != Lanverex.Domain.Restaurant.OrderItemStatus.Ready), ct))
            blockers.Add("hay platos de cuentas abiertas que van a esta estación; cóbrelas primero");
        // Unprinted tickets block whatever the state of their order.
        if (await data.AnyAsync(data.Query<Lanverex.Domain.Restaurant.KitchenTicket>()
                .Where(t => t.StationId == id && t.PrintedUtc == null), ct))
            blockers.Add("tiene comandas sin imprimir; imprímalas o envíelas a otra estación");

        // Las categorías y los platos que apuntaban a ella quedan sin estación.
        var categories = await data.ListAsync(data.Query<Lanverex.Domain.Restaurant.CategoryKitchenInfo>()
            .Where(c => c.StationId == id), ct);
        var products = await data.ListAsync(data.Query<Lanverex.Domain.Restaurant.ProductKitchenInfo>()
            .Where(p => p.StationId == id), ct);

        // Si nunca tuvo una comanda suya ni un plato suyo quedó comandado,
        // no hay nada que proteger con la estación.
        var referenced = await data.AnyAsync(data.Query<Lanverex.Domain.Restaurant.KitchenTicket>()
            .Where(t => t.StationId == id), ct)
            || await data.AnyAsync(data.Query<Lanverex.Domain.Restaurant.DiningOrderItem>()
            .Where(i => i.StationId == id), ct);

        return new Plan(station.Name, blockers, KeepsHistory: referenced, Apply: () =>
        {
            // Categories and dishes are detached before the station is hidden or removed, so none
            // is left pointing at it. Dishes keep their course, option groups and prep time.
            foreach (var category in categories)
                category.SetStation(null);
            foreach (var product in products)
                product.Update(null, product.Course, product.ModifierGroups, product.PrepMinutes);
            if (referenced)
                station.MarkDeleted(actor.UserId, clock.UtcNow);
            else
                data.Remove(station);
            return Task.CompletedTask;
        }, ProductCount: categories.Count + products.Count);
    }

    private async Task<Plan> ReservationPlanAsync(Guid id, CancellationToken ct)
    {
        var reservation = await data.FirstOrDefaultAsync(data.Query<Lanverex.Domain.Restaurant.Reservation>()
            .Where(r => r.Id == id), ct)
            ?? throw AppException.NotFound("reservation.not_found", "La reserva no existe.");

        var blockers = new List<string>();
        // Only a seated reservation blocks. Reservations in any other status are removed outright.
        if (reservation.Status == Lanverex.Domain.Restaurant.ReservationStatus.Seated)
            blockers.Add("ya se usó en la mesa y quedó con la cuenta que la cobró");

        return new Plan($"la reserva de {reservation.Name}", blockers, KeepsHistory: false, () =>
        {
            data.Remove(reservation);
            return Task.CompletedTask;
        });
    }

    private async Task<Plan> PriceRulePlanAsync(Guid id, CancellationToken ct)
    {
        var rule = await data.FirstOrDefaultAsync(data.Query<Lanverex.Domain.Restaurant.PriceRule>()
            .Where(r => r.Id == id), ct)
            ?? throw AppException.NotFound("price_rule.not_found", "El precio especial no existe.");

        // Un precio especial no se guarda para el historial: se borra sin más.
        return new Plan(rule.Name, new List<string>(), KeepsHistory: false, () =>
        {
            data.Remove(rule);
            return Task.CompletedTask;
        });
    }

    private async Task<Plan> CouponPlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        var coupon = await data.FirstOrDefaultAsync(data.Query<Lanverex.Domain.Sales.Coupon>()
            .Where(c => c.Id == id && c.DeletedUtc == null), ct)
            ?? throw AppException.NotFound("coupon.not_found", "El cupón no existe.");

        // A positive usage counter short-circuits the redemption query. Either signal on its own
        // marks the coupon as used.
        var used = coupon.Uses > 0 || await data.AnyAsync(data.Query<Lanverex.Domain.Sales.CouponRedemption>()
            .Where(r => r.CouponId == id), ct);

        // Coupons never have blockers. Use only decides between hiding and removing.
        return new Plan($"el cupón {coupon.Code}", new List<string>(), KeepsHistory: used, () =>
        {
            if (used)
                coupon.MarkDeleted(actor.UserId, clock.UtcNow);
            else
                data.Remove(coupon);
            return Task.CompletedTask;
        });
    }
}
