/*
 * Serves the restaurant back office: which kitchen station prepares each category, time- and
 * price-based promotion rules, and table reservations. Each write checks the actor's permission
 * first, then validates against the database, changes entities, saves through the unit of work and
 * publishes a menu or floor change event. The save methods return the DTO rebuilt after the save,
 * so callers see the stored state. Time is kept in UTC and converted with the business time zone
 * where a local day or local "now" matters.
 */
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;
using Microsoft.Extensions.DependencyInjection;

namespace Lanverex.Application.Restaurant;

/// <summary>Administración de restaurante: estación de preparación
/// de cada categoría, reglas de precio y reservaciones.</summary>
public sealed partial class RestaurantAdminService
{
    /// <summary>Cada categoría con la estación que la prepara y cuántos
    /// productos guarda: sobre ella se organiza la cocina.</summary>
    public async Task<IReadOnlyList<CategoryStationDto>> GetCategoryStationsAsync(CancellationToken ct = default)
    {
        // Only active categories are listed, ordered by sort order and then by name.
        var categories = await db.ListAsync(db.Query<Category>().Where(c => c.IsActive)
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name), ct);
        // Products are counted in memory per category: only active, non-service products that have
        // a category. A category with no products is missing from this dictionary and reads 0
        // below.
        var countByCategory = (await db.ListAsync(
                db.Query<Product>().Where(p => p.IsActive && p.CategoryId != null
                                                  && p.Kind != ProductKind.Service)
                    .Select(p => p.CategoryId!.Value), ct))
            .GroupBy(id => id).ToDictionary(g => g.Key, g => g.Count());
        var infos = (await db.ListAsync(db.Query<CategoryKitchenInfo>(), ct))
            .ToDictionary(c => c.CategoryId);

        return categories.Select(c =>
        {
            // A category without a kitchen info row reports no station and both flags false.
            infos.TryGetValue(c.Id, out var info);
            return new CategoryStationDto(c.Id, c.Name, info?.StationId,
                countByCategory.GetValueOrDefault(c.Id), info?.HiddenFromKitchen ?? false,
                info?.NoPrint ?? false);
        }).ToList();
    }

    /// <summary>Guarda de una sola vez la estación, la ocultación de pedidos
    /// y la impresión de todas las categorías; una por fila se repetiría en
    /// cada casilla al cambiar una.</summary>
    public async Task<IReadOnlyList<CategoryStationDto>> SaveCategoryStationsAsync(
        Actor actor, IReadOnlyList<CategoryStationInput> items, CancellationToken ct = default)
    {
        actor.Require("catalog.manage");

        // Checks every distinct station id at once by comparing the count found with the count
        // requested. For example, if ids {A, B} are requested and only A exists, 1 ≠ 2 and nothing
        // is saved.
        var stationIds = items.Where(i => i.StationId.HasValue)
            .Select(i => i.StationId!.Value).Distinct().ToList();
        if (stationIds.Count > 0 && await db.CountAsync(
                db.Query<KitchenStation>().Where(s => stationIds.Contains(s.Id)), ct) != stationIds.Count)
        {
            throw AppException.NotFound("station.not_found", "Una de las estaciones no existe.");
        }

        var infos = (await db.ListAsync(db.Query<CategoryKitchenInfo>(), ct))
            .ToDictionary(c => c.CategoryId);
        // Repetida dos veces, la primera gana en lugar de chocar.
        foreach (var item in items.DistinctBy(i => i.CategoryId))
        {
            // Una estación nunca asignada no se inventa fila por nada:
            // todas en "sin asignar" solo ensuciaría la tabla.
            if (!infos.TryGetValue(item.CategoryId, out var info))
            {
                // An existing row is still updated when reset to all defaults. It is not removed.
                if (item.StationId is null && !item.HiddenFromKitchen && !item.NoPrint)
                    continue;

                info = new CategoryKitchenInfo(item.CategoryId);
                db.Add(info);
            }
            info.SetStation(item.StationId);
            info.SetOutput(item.HiddenFromKitchen, item.NoPrint);
        }
        // All categories are written in one save, then the menu change is published. The result is
        // read back from the database rather than built from the input.
        await uow.SaveChangesAsync(ct);
        await events.PublishAsync(RestaurantChange.Menu, ct);
        return await GetCategoryStationsAsync(ct);
    }

    /// <summary>Reglas de tiempo y precio con el nombre de aquello a lo que
    /// aplican, para no mostrar el identificador crudo en la tabla.</summary>
    public async Task<IReadOnlyList<PriceRuleDto>> GetPriceRulesAsync(CancellationToken ct = default)
    {
        var rules = await db.ListAsync(db.Query<PriceRule>().OrderBy(r => r.Name), ct);
        var names = await PriceRuleTargetNamesAsync(ct);
        var business = await reference.BusinessAsync(ct);
        // "Now" is passed to the DTO in the business's local time, not in UTC.
        var now = clock.ToLocal(clock.UtcNow, business.TimeZoneId);
        return rules.Select(r => ToDto(r, names, now)).ToList();
    }

    public async Task<PriceRuleDto> SavePriceRuleAsync(
        Actor actor, Guid? id, SavePriceRuleRequest r, CancellationToken ct = default)
    {
        actor.Require("promotions.manage");

        // A null id creates a new rule. Otherwise the rule must exist or NotFound is thrown.
        var rule = id is null
            ? new PriceRule(r.Name)
            : await db.FirstOrDefaultAsync(db.Query<PriceRule>().Where(x => x.Id == id), ct)
              ?? throw AppException.NotFound("pricerule.not_found", "La promoción no existe.");
        if (id is null)
        {
            db.Add(rule);
        }

        // ¿Cambia el precio solo en marcas concretas? Cada una ha de existir.
        if ((PriceRuleScope)r.Scope == PriceRuleScope.Brand && r.BrandIds is { Count: > 0 } brandIds
            && await db.CountAsync(db.Query<Brand>().Where(b => brandIds.Contains(b.Id)), ct)
               < brandIds.Distinct().Count())
        {
            throw new AppException(AppErrorKind.Validation, "pricerule.brand_missing",
                "Una de las marcas elegidas ya no existe.");
        }

        // Scope and kind arrive as integers and are cast to the domain enums without a range check
        // here.
        rule.Update(r.Name, (PriceRuleScope)r.Scope, r.TargetId, (PriceRuleKind)r.Kind, r.Value,
            r.DaysMask, r.StartTime, r.EndTime, r.ValidFrom, r.ValidTo, r.IsActive, r.BrandIds);
        rule.SetPromotion(r.BuyQuantity, r.PayQuantity, r.Priority, r.Stackable);
        // Branch ids are resolved through the shared retail branch helper before being set on the
        // rule.
        rule.SetBranches(await Retail.BranchScopes.RequireAsync(
            db, r.BranchIds, ct));

        await uow.SaveChangesAsync(ct);
        await events.PublishAsync(RestaurantChange.Menu, ct);
        var business = await reference.BusinessAsync(ct);
        return ToDto(rule, await PriceRuleTargetNamesAsync(ct), clock.ToLocal(clock.UtcNow, business.TimeZoneId));
    }

    /// <summary>Reservaciones de un día, ya ordenadas por hora, con la mesa
    /// resuelta a su nombre y la venta de cada una.</summary>
    public async Task<IReadOnlyList<ReservationDto>> GetReservationsAsync(
        Actor actor, DateOnly date, CancellationToken ct = default)
    {
        actor.Require("tables.operate");

        var business = await reference.BusinessAsync(ct);
        // The local calendar day is turned into a half-open UTC range [midnight, next midnight). A
        // reservation at 23:30 local therefore belongs to that day even if its UTC date is the
        // next one.
        var from = clock.LocalToUtc(date.ToDateTime(TimeOnly.MinValue), business.TimeZoneId);
        var to = clock.LocalToUtc(date.AddDays(1).ToDateTime(TimeOnly.MinValue), business.TimeZoneId);
        var list = await db.ListAsync(db.Query<Reservation>()
                .Where(r => r.StartUtc >= from && r.StartUtc < to)
                .OrderBy(r => r.StartUtc), ct);
        var tables = (await db.ListAsync(db.Query<DiningTable>(), ct))
            .ToDictionary(t => t.Id, t => t.Name);

        // Venta de cada reservación en un solo viaje.
        var sales = await ReservationSalesAsync(list, ct);
        // Reservations without a sale get the dictionary's default value.
        return list.Select(r => RestaurantService.ToDto(r, tables,
            sales.GetValueOrDefault(r.Id))).ToList();
    }

    public async Task<ReservationDto> SaveReservationAsync(
        Actor actor, Guid? id, SaveReservationRequest r, CancellationToken ct = default)
    {
        actor.Require("tables.operate");

        // The incoming time is only labelled as UTC. Its value is not converted.
        var start = DateTime.SpecifyKind(r.StartUtc, DateTimeKind.Utc);
        if (string.IsNullOrWhiteSpace(r.Name))
        {
            throw new AppException(AppErrorKind.Validation, "reservation.name",
                "Indique a nombre de quién es la reserva.");
        }
        if (string.IsNullOrWhiteSpace(r.Phone))
        {
            throw new AppException(AppErrorKind.Validation, "reservation.phone",
                "Indique el teléfono de contacto del cliente.");
        }
        if (r.TableId is not { } tid)
        {
            throw new AppException(AppErrorKind.Validation, "reservation.table", "Elija la mesa de la reserva.");
        }
        // Tolerancia de media hora: guardar una reserva de hora pasada ya no
        // tiene sentido.
        if (id is null && start < clock.UtcNow.AddMinutes(-30))
        {
            throw new AppException(AppErrorKind.Validation, "reservation.past",
                "La hora de la reserva ya pasó.");
        }

        await RequireTableAsync(tid, ct);
        // Una mesa no puede ganar dos reservas con menos de dos horas de diferencia.
        if (await db.AnyAsync(db.Query<Reservation>().Where(x => x.Id != id && x.TableId == tid
            && x.Status == ReservationStatus.Pending && x.StartUtc > start.AddHours(-2)
            && x.StartUtc < start.AddHours(2)), ct))
        {
            throw AppException.Conflict("reservation.clash",
                "La mesa ya tiene una reserva cerca de esa hora.");
        }

        // A new reservation records the acting user as its creator. Editing goes through Update
        // instead.
        var reservation = id is null
            ? new Reservation(r.Name, r.Phone, r.Guests, start, r.TableId, r.Notes, actor.UserId)
            : await db.FirstOrDefaultAsync(db.Query<Reservation>().Where(x => x.Id == id), ct)
              ?? throw AppException.NotFound("reservation.not_found", "La reserva no existe.");
        if (id is null)
        {
            db.Add(reservation);
        }
        else
        {
            reservation.Update(r.Name, r.Phone, r.Guests, start, r.TableId, r.Notes);
        }

        await uow.SaveChangesAsync(ct);
        await events.PublishAsync(RestaurantChange.Floor, ct);
        var tables = (await db.ListAsync(db.Query<DiningTable>(), ct))
            .ToDictionary(t => t.Id, t => t.Name);
        // The sale is passed as null rather than looked up.
        return RestaurantService.ToDto(reservation, tables, null);
    }

    public async Task<ReservationDto> SetReservationStatusAsync(
        Actor actor, Guid id, int status, CancellationToken ct = default)
    {
        actor.Require("tables.operate");
        // The raw integer is checked against the enum, so undefined values are rejected before the
        // reservation is loaded.
        if (!Enum.IsDefined(typeof(ReservationStatus), status))
        {
            throw new AppException(AppErrorKind.Validation, "reservation.status", "Estado no válido.");
        }

        var reservation = await db.FirstOrDefaultAsync(
            db.Query<Reservation>().Where(x => x.Id == id), ct)
            ?? throw AppException.NotFound("reservation.not_found", "La reserva no existe.");
        reservation.SetStatus((ReservationStatus)status);
        await uow.SaveChangesAsync(ct);
        // Status changes publish a floor event, like reservation saves, and not a menu event.
        await events.PublishAsync(RestaurantChange.Floor, ct);
        var tables = (await db.ListAsync(db.Query<DiningTable>(), ct))
            .ToDictionary(t => t.Id, t => t.Name);
        return RestaurantService.ToDto(reservation, tables, null);
    }

}
