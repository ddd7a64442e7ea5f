/*
 * Builds the deletion plans for system-level master records (roles, label scales, currencies,
 * exchange-rate types, free-form control ranges and report designs), plus the permission and
 * display-label lookups for every master kind. Each plan method first loads the live record or
 * throws a not-found error, then runs its queries to collect Spanish blocker messages and decide
 * whether the row must survive as a soft-deleted record. It returns a Plan holding a description,
 * those blockers, the keep flag and a callback. The callback does the actual marking or removal
 * later, so every check reads the data before anything is changed.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Admin;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Scales;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

public sealed partial class MasterDeletionService
{
    /// <summary>
    /// Three kinds of blocker are gathered here: a factory role, users who still hold the role, and
    /// permissions or a discount ceiling the actor does not have. The checks do not stop at the
    /// first hit, so all reasons end up in the list together.
    /// </summary>
    private async Task<Plan> RolePlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        Role role = await roles.GetAsync(id, ct) ?? throw AppException.NotFound("role.not_found", "Rol no encontrado.");
        List<string> blockers = [];
        if (role.IsSystem) blockers.Add("es un rol de fábrica: se le pueden cambiar los permisos, pero no se elimina");
        // All holders are loaded, deleted ones included. Active holders become blockers, while
        // deleted holders are kept in this list for the callback to reassign.
        List<User> holders = await data.ListAsync(data.Query<User>().Where(u => u.RoleId == id), ct);
        List<string> active = holders.Where(u => u.DeletedUtc is null).Select(u => u.DisplayName).OrderBy(n => n).ToList();
        // Names are sorted and at most three are shown. For example, five active holders A to E
        // produce "5 usuarios tienen este rol (A, B, C…)", and exactly three produce the names
        // with no ellipsis.
        if (active.Count == 1) blockers.Add("el usuario " + active[0] + " tiene este rol: en Usuarios, páselo a otro rol y vuelva a intentarlo");
        else if (active.Count > 1) blockers.Add($"{active.Count} usuarios tienen este rol ({string.Join(", ", active.Take(3))}{(active.Count > 3 ? "…" : "")}): en Usuarios, páselos a otro rol y vuelva a intentarlo");
        // A role holding a permission of an enabled module that the actor lacks, or a discount ceiling
        // above the actor's, cannot be deleted by that actor.
        if (role.Permissions.Select(p => p.Permission)
                .Where(p => PermissionCatalog.ModuleOf(p) is not { } module || modules.IsEnabled(module))
                .Any(p => !actor.Has(p))
            || role.MaxDiscountPercent > actor.MaxDiscountPercent)
            blockers.Add("incluye permisos o un descuento que usted no tiene; pídale a un administrador que lo elimine");
        // The keep flag is false, so a role is always removed outright rather than marked deleted.
        return new("el rol " + role.Name, blockers, false, async () =>
        {
            // Deleted holders still point at the role, so they move to the factory role with the
            // fewest permissions before it goes.
            List<User> deleted = holders.Where(u => u.DeletedUtc is not null).ToList();
            // When no deleted holder exists, the role list is never queried.
            if (deleted.Count > 0)
            {
                // The keeper is the system role with the smallest permission count. Ties go to the
                // first in listed order because OrderBy is stable. First throws if no system role
                // is listed.
                Role keeper = (await roles.ListAsync(ct)).Where(r => r.IsSystem)
                    .OrderBy(r => r.Permissions.Count).First();
                foreach (User gone in deleted) gone.ChangeRole(keeper.Id);
            }
            // Removal comes after the reassignment, so no holder row is left pointing at the
            // removed role.
            data.Remove(role);
        });
    }

    /// <summary>
    /// The lookup ignores scales already marked deleted, so asking twice for the same scale gives
    /// not-found the second time.
    /// </summary>
    private async Task<Plan> LabelScalePlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        LabelScale scale = await data.FirstOrDefaultAsync(data.Query<LabelScale>()
            .Where(s => s.Id == id && s.DeletedUtc == null), ct)
            ?? throw AppException.NotFound("scale.not_found", "La balanza no existe.");
        List<string> blockers = [];
        // Only tickets still pending or in a cart block the deletion. Other ticket statuses affect
        // only the keep decision below.
        int waiting = await data.CountAsync(data.Query<ScaleTicket>()
            .Where(t => t.ScaleId == id && (t.Status == ScaleTicketStatus.Pending || t.Status == ScaleTicketStatus.InCart)), ct);
        // The message is pluralised by count: 1 gives "1 tiquete … cóbrelo o anúlelo", and 3 gives
        // "3 tiquetes … cóbrelos o anúlelos".
        if (waiting > 0) blockers.Add($"tiene {waiting} tiquete{(waiting == 1 ? "" : "s")} por cobrar: cóbrelo{(waiting == 1 ? "" : "s")} o anúlelo{(waiting == 1 ? "" : "s")} en la caja primero");
        // A scale with tickets on file is only marked deleted, and its product sync rows are dropped.
        bool keeps = await data.AnyAsync(data.Query<ScaleTicket>().Where(t => t.ScaleId == id), ct);
        // Beyond the usual arguments, this plan also passes 0 and labelScales.ConfigurationChanged
        // to the Plan.
        return new("la balanza " + scale.Name, blockers, keeps, async () =>
        {
            if (keeps)
            {
                // The deletion is stamped with the acting user and the clock's current UTC time,
                // so the scale row stays for the tickets that refer to it.
                scale.MarkDeleted(actor.UserId, clock.UtcNow);
                foreach (ScaleProductSync sync in await data.ListAsync(data.Query<ScaleProductSync>().Where(s => s.ScaleId == id), ct))
                    data.Remove(sync);
            }
            else data.Remove(scale);
        }, 0, labelScales.ConfigurationChanged);
    }

    private async Task<Plan> CurrencyPlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // The currency's code, not its id, is what the other tables store, so it is captured once
        // and used in every query below.
        Currency currency = await data.FirstOrDefaultAsync(data.Query<Currency>()
            .Where(c => c.Id == id && c.DeletedUtc == null), ct)
            ?? throw AppException.NotFound("currency.not_found", "La moneda no existe.");
        string code = currency.Code;
        // The business profile supplies the legal and reference currency codes compared against
        // below.
        BusinessProfile business = await reference.BusinessAsync(ct);
        List<string> blockers = [];
        // The two currencies the business runs on cannot be removed: the fiscal bridge prints and declares
        // in the legal one, and the reference is what every price is priced in.
        if (code == business.LegalCurrency) blockers.Add("es la moneda legal del negocio, la de la factura y los libros");
        else if (code == business.ReferenceCurrency) blockers.Add("es la moneda de los precios: elija otra en las monedas del negocio");
        // A rate type of it prices through its rate; a payment method of it collects and gives it change.
        List<string> types = await data.ListAsync(data.Query<ExchangeRateType>()
            .Where(t => t.CurrencyCode == code && t.DeletedUtc == null).Select(t => t.Name), ct);
        // For example, rate types T1 and T2 give "la usan las tasas T1, T2: elimínelas primero". A
        // single type gives the singular "la usa la tasa T1: elimínela primero".
        if (types.Count > 0) blockers.Add($"la usa{(types.Count == 1 ? " la tasa" : "n las tasas")} {string.Join(", ", types)}: elimínela{(types.Count == 1 ? "" : "s")} primero");
        // Payment methods are matched by currency code with no deleted filter, unlike the
        // rate-type query above.
        List<string> owners = await data.ListAsync(data.Query<PaymentMethodConfig>()
            .Where(m => m.Currency == code).Select(m => m.Name), ct);
        if (owners.Count > 0) blockers.Add($"la cobra{(owners.Count == 1 ? " el medio de pago" : "n los medios de pago")} {string.Join(", ", owners)}: cámbieles la moneda");
        // A sale paid in it, or any rate type of it, even a deleted one, keeps the currency as a
        // soft-deleted row.
        bool keeps = await data.AnyAsync(data.Query<Sale>()
            .Where(s => s.Payments.Any(p => p.Currency == code || p.ChangeCurrency == code)), ct)
            || await data.AnyAsync(data.Query<ExchangeRateType>()
            .Where(t => t.CurrencyCode == code), ct);
        // The keep check covers both currencies paid in and currencies given as change, so a
        // currency used only for change still survives as a soft-deleted row.
        return new(
            "la moneda " + currency.Name,
            blockers,
            keeps,
            () =>
            {
                // Both branches are synchronous, so the callback returns an already completed
                // task.
                if (keeps) currency.MarkDeleted(actor.UserId, clock.UtcNow);
                else data.Remove(currency);
                return Task.CompletedTask;
            });
    }

    private async Task<Plan> RateTypePlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        ExchangeRateType type = await data.FirstOrDefaultAsync(data.Query<ExchangeRateType>()
            .Where(t => t.Id == id && t.DeletedUtc == null), ct)
            ?? throw AppException.NotFound("rate_type.not_found", "La tasa no existe.");
        // The business profile is read here to see whether this type is the one used to convert
        // prices.
        BusinessProfile business = await reference.BusinessAsync(ct);
        List<string> blockers = [];
        // This check is independent of the list and payment-method checks that follow, so all
        // three messages can appear together.
        if (business.PriceRateTypeId == id)
            blockers.Add("con ella se convierten los precios del negocio: elija otra en las monedas del negocio");
        // Price lists are matched by rate type with no deleted filter, so every list carrying this
        // id is named in the blocker.
        List<string> lists = await data.ListAsync(data.Query<PriceList>()
            .Where(l => l.RateTypeId == id).Select(l => l.Name), ct);
        if (lists.Count > 0) blockers.Add($"la usa{(lists.Count == 1 ? " la lista de precios" : "n las listas de precios")} {string.Join(", ", lists)}");
        List<string> owners = await data.ListAsync(data.Query<PaymentMethodConfig>()
            .Where(m => m.RateTypeId == id).Select(m => m.Name), ct);
        if (owners.Count > 0) blockers.Add($"la usa{(owners.Count == 1 ? " el medio de pago" : "n los medios de pago")} {string.Join(", ", owners)}");
        // Registered rates, and sales priced or paid with the type, keep it as a soft-deleted row.
        bool keeps = await data.AnyAsync(data.Query<ExchangeRate>().Where(r => r.RateTypeId == id), ct)
            || await data.AnyAsync(data.Query<Sale>()
            .Where(s => s.PriceRateTypeId == id || s.Payments.Any(p => p.RateTypeId == id)), ct);
        return new(
            "la tasa " + type.Name,
            blockers,
            keeps,
            () =>
            {
                if (keeps) type.MarkDeleted(actor.UserId, clock.UtcNow);
                else data.Remove(type);
                return Task.CompletedTask;
            });
    }

    private async Task<Plan> ControlRangePlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // The not-found code here is "free_form.not_found", which differs from the method name.
        ControlNumberRange range = await data.FirstOrDefaultAsync(data.Query<ControlNumberRange>()
            .Where(r => r.Id == id && r.DeletedUtc == null), ct)
            ?? throw AppException.NotFound("free_form.not_found", "El lote no existe.");
        // A range that has numbered a document is only marked deleted; an unused one goes.
        bool keeps = range.IsUsed;
        // The description shows both ends of the range through range.Format, so it reads "el lote
        // de formas libres" followed by the formatted start and end numbers.
        return new("el lote de formas libres " + range.Format(range.FromNumber) + " a " + range.Format(range.ToNumber), [], keeps, () =>
        {
            if (keeps) range.MarkDeleted(actor.UserId, clock.UtcNow);
            else data.Remove(range);
            return Task.CompletedTask;
        });
    }

    private async Task<Plan> ReportTemplatePlanAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // As with the other lookups, a template already marked deleted counts as not found.
        ReportTemplate template = await data.FirstOrDefaultAsync(data.Query<ReportTemplate>()
            .Where(t => t.Id == id && t.DeletedUtc == null), ct)
            ?? throw AppException.NotFound("report.not_found", "El diseño no existe.");
        // Factory designs are only soft-deleted; any other template is removed outright.
        bool keeps = template.IsFactory;
        return new(
            "el diseño " + template.Name,
            [],
            keeps,
            async () =>
            {
                // The document designs tied to the template are removed in both branches, before
                // the template itself is marked or removed.
                foreach (DocumentDesign design in await data.ListAsync(data.Query<DocumentDesign>()
                             .Where(d => d.TemplateId == id), ct)) data.Remove(design);
                if (keeps) template.MarkDeleted(actor.UserId, clock.UtcNow);
                else data.Remove(template);
            });
    }

    /// <summary>
    /// Maps each kind to the permission string the actor must hold; actor.Require receives the
    /// selected string. Any kind not named, such as Product, Category or PriceList, falls through
    /// to "catalog.manage". Several kinds share "settings.manage" across separate arms.
    /// </summary>
    private static void RequirePermission(Actor actor, MasterKind kind) => actor.Require(kind switch
    {
        MasterKind.Customer => "customers.manage",
        MasterKind.Supplier => "purchases.suppliers",
        MasterKind.User => "users.manage",
        MasterKind.DiningZone or MasterKind.DiningTable or MasterKind.KitchenStation => "settings.manage",
        MasterKind.Reservation => "tables.operate",
        MasterKind.PriceRule or MasterKind.Coupon => "promotions.manage",
        MasterKind.Branch or MasterKind.Warehouse or MasterKind.CashRegister or MasterKind.PaymentMethod => "stores.manage",
        MasterKind.RetentionConcept or MasterKind.LedgerAccount => "settings.manage",
        MasterKind.NumberingRange => "einvoice.manage",
        MasterKind.SocialSecurityEntity => "payroll.settings",
        MasterKind.Employee or MasterKind.EmployeeRecurringItem => "payroll.employees",
        MasterKind.Integration => "integrations.manage",
        MasterKind.Terminal => "users.manage",
        MasterKind.Campaign => "customers.manage",
        MasterKind.Seller => "sellers.manage",
        MasterKind.CashConcept => "settings.manage",
        MasterKind.StockPolicy => "inventory.manage",
        MasterKind.Waiter => "waiters.manage",
        MasterKind.DisplayAd or MasterKind.LabelScale => "settings.manage",
        MasterKind.Currency or MasterKind.ExchangeRateType or MasterKind.ControlNumberRange or MasterKind.ReportTemplate => "settings.manage",
        MasterKind.Role => "roles.manage",
        _ => "catalog.manage",
    });

    /// <summary>
    /// Gives the Spanish singular noun for each kind. The default arm returns "Usuario", which
    /// covers User and any kind without its own arm.
    /// </summary>
    private static string Label(MasterKind kind) => kind switch
    {
        MasterKind.Product => "Producto",
        MasterKind.Category => "Categoría",
        MasterKind.Brand => "Marca",
        MasterKind.Unit => "Unidad",
        MasterKind.Customer => "Cliente",
        MasterKind.Supplier => "Proveedor",
        MasterKind.ModifierGroup => "Grupo de opciones",
        MasterKind.DiningZone => "Zona",
        MasterKind.DiningTable => "Mesa",
        MasterKind.KitchenStation => "Estación",
        MasterKind.Reservation => "Reserva",
        MasterKind.PriceRule => "Precio especial",
        MasterKind.Coupon => "Cupón",
        MasterKind.Branch => "Sede",
        MasterKind.Warehouse => "Bodega",
        MasterKind.CashRegister => "Caja",
        MasterKind.PriceList => "Lista de precios",
        MasterKind.TaxRate => "Impuesto",
        MasterKind.RetentionConcept => "Retención",
        MasterKind.PaymentMethod => "Medio de pago",
        MasterKind.NumberingRange => "Numeración",
        MasterKind.LedgerAccount => "Cuenta contable",
        MasterKind.SocialSecurityEntity => "Entidad de seguridad social",
        MasterKind.Employee => "Empleado",
        MasterKind.EmployeeRecurringItem => "Concepto fijo",
        MasterKind.Integration => "Integración",
        MasterKind.Terminal => "Equipo",
        MasterKind.Campaign => "Campaña",
        MasterKind.Seller => "Vendedor",
        MasterKind.CashConcept => "Concepto de caja",
        MasterKind.StockPolicy => "Mínimo y máximo por bodega",
        MasterKind.Waiter => "Mesero",
        MasterKind.DisplayAd => "Publicidad",
        MasterKind.Role => "Rol",
        MasterKind.LabelScale => "Balanza",
        MasterKind.Currency => "Moneda",
        MasterKind.ExchangeRateType => "Tasa de cambio",
        MasterKind.ControlNumberRange => "Formas libres",
        MasterKind.ReportTemplate => "Diseño",
        _ => "Usuario",
    };

    /// <summary>
    /// Only the first character is upper-cased, with invariant-culture rules, so "la balanza X"
    /// becomes "La balanza X". An empty string is returned unchanged, which avoids indexing s[0] on
    /// an empty string.
    /// </summary>
    private static string Capital(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private sealed partial record Row(Guid Id, string? Code, string Name, DateTime When, Guid? By);
}
