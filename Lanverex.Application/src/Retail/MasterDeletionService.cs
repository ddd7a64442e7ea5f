/*
 * Deletes, lists and restores master records of many kinds, all gated by RequirePermission for the
 * actor and kind. CheckAsync and DeleteAsync build a per-kind plan through PlanAsync; the plan
 * reports blockers, whether history is kept, a display name and a product count, and it applies
 * itself. DeleteAsync checks the plan, applies it, audits and saves inside one transaction, then
 * runs the plan's after-save action once the transaction has returned. ListDeletedAsync and
 * RestoreAsync work directly on rows whose DeletedUtc is set, for fewer kinds. A restore is
 * refused when a live row already holds the same code or name, and the audit entry is saved
 * together with the restored rows.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;

namespace Lanverex.Application.Retail;

/// <summary>
/// Deletes and restores masters through one rule: if the master figures in
/// any document it is hidden, otherwise it is removed for good; a family's members are
/// restored with it.
/// </summary>
public sealed partial class MasterDeletionService
{
    /// <summary>
    /// Action names for the audit entries written by DeleteAsync and RestoreAsync, so a search by
    /// either name finds every delete or every restore.
    /// </summary>
    public const string AuditDeleted = "masters.deleted";
    public const string AuditRestored = "masters.restored";

    private readonly IDataStore _data;
    private readonly IUnitOfWork _uow;
    private readonly ITransactionRunner _tx;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    private readonly IRoleRepository _roles;
    private readonly IModuleGate _modules;
    private readonly IFileVault _files;
    private readonly ILabelScaleGateway _scaleGateway;
    private readonly ReferenceData _reference;

    // The fragments of this class name the services above each their own way: one field each.
    private IDataStore data => _data; private IDataStore store => _data;
    /// <summary>
    /// Every alias returns the same injected instance, so reading any of them reaches the one
    /// store, clock or gateway and adds no state of its own.
    /// </summary>
    private IDataStore _db => _data; private IDataStore dataStore => _data; private IDataStore _store => _data;
    private IClock clock => _clock; private IRoleRepository roles => _roles;
    private IModuleGate modules => _modules; private ILabelScaleGateway labelScales => _scaleGateway;
    private ReferenceData reference => _reference; private ReferenceData business => _reference;

    public MasterDeletionService(IDataStore data, IUnitOfWork uow, ITransactionRunner tx,
        IAuditLog audit, IClock clock, IRoleRepository roles, IModuleGate modules,
        IFileVault files, ILabelScaleGateway scaleGateway, ReferenceData reference)
    {
        _data = data;
        _uow = uow;
        _tx = tx;
        _audit = audit;
        _clock = clock;
        _roles = roles;
        _modules = modules;
        _files = files;
        _scaleGateway = scaleGateway;
        _reference = reference;
    }

    /// <summary>What would happen if this master were deleted now.</summary>
    public async Task<DeletionCheckDto> CheckAsync(Actor actor, MasterKind kind, Guid id, CancellationToken ct = default)
    {
        RequirePermission(actor, kind);
        // No moveTo is passed, so a plan that depends on a destination is judged as if none had
        // been chosen.
        var plan = await PlanAsync(actor, kind, id, ct);
        // The record can be deleted exactly when the plan has no blockers; the blockers list is
        // returned so the caller can show why not.
        return new DeletionCheckDto(kind, id, plan.Name, plan.Blockers.Count == 0, plan.KeepsHistory, plan.Blockers, plan.ProductCount);
    }

    /// <summary>Deletes or hides the master, always with an audit entry.</summary>
    public async Task<DeletionResultDto> DeleteAsync(Actor actor, MasterKind kind, Guid id, Guid? moveTo, CancellationToken ct = default)
    {
        RequirePermission(actor, kind);
        // Set only inside the transaction after SaveChangesAsync succeeds, and run only after
        // RunAsync returns without throwing, so a blocked or failed delete never triggers it.
        Action? afterSave = null;
        var result = await _tx.RunAsync(async () =>
        {
            // The plan is built inside the transaction, so the blockers checked are the ones in
            // force when Apply runs, and moveTo is forwarded here, unlike in CheckAsync.
            var plan = await PlanAsync(actor, kind, id, ct, moveTo);
            if (plan.Blockers.Count > 0)
            {
                // All blockers go into one message joined by "; "; with blockers A and B the text
                // ends in ": A; B.".
                throw AppException.Conflict("delete.blocked",
                    $"No se puede eliminar {plan.Name}: {string.Join("; ", plan.Blockers)}.");
            }

            // Apply carries out the hide or the removal; KeepsHistory tells which, and the audit
            // text below records it.
            await plan.Apply();
            var how = plan.KeepsHistory
                ? "oculto porque figura en documentos"
                : "borrado";
            // The audit entry joins the same unit of work, so the save on the next line commits it
            // together with the deletion.
            _audit.Add(new AuditEntry(_clock.UtcNow, AuditDeleted, actor.UserId, null,
                actor.Terminal, $"{Label(kind)} {plan.Name}: {how}"));
            await _uow.SaveChangesAsync(ct);
            afterSave = plan.AfterSave;
            // The message is the same whether the row was hidden or removed; callers read
            // KeepsHistory to tell the two apart.
            return new DeletionResultDto(plan.KeepsHistory, $"Se eliminó {plan.Name}.");
        }, ct);
        afterSave?.Invoke();
        return result;
    }

    /// <summary>Records from this master's table that were deleted and can be restored.</summary>
    public async Task<IReadOnlyList<DeletedRecordDto>> ListDeletedAsync(Actor actor, MasterKind kind, CancellationToken ct = default)
    {
        RequirePermission(actor, kind);
        // Only the matching arm runs, so only one query starts. Each row takes its deleter's
        // display name from a subquery, falling back to "" when no user matches. The code column
        // holds the product code, the supplier tax id (or ""), or "" for the other kinds. Rows are
        // sorted by name.
        Task<List<DeletedRecordDto>> list = kind switch
        {
            MasterKind.Product => _data.ListAsync(_data.Query<Domain.Catalog.Product>().Where(p => p.DeletedUtc != null)
                .OrderBy(p => p.Name).Select(p => new DeletedRecordDto(p.Id, p.Code, p.Name, p.DeletedUtc!.Value, _data.Query<Domain.Users.User>().Where(u => u.Id == p.DeletedById).Select(u => u.DisplayName).FirstOrDefault() ?? "")), ct),
            MasterKind.Category => _data.ListAsync(_data.Query<Domain.Catalog.Category>().Where(c => c.DeletedUtc != null)
                .OrderBy(c => c.Name).Select(c => new DeletedRecordDto(c.Id, "", c.Name, c.DeletedUtc!.Value, _data.Query<Domain.Users.User>().Where(u => u.Id == c.DeletedById).Select(u => u.DisplayName).FirstOrDefault() ?? "")), ct),
            MasterKind.Customer => _data.ListAsync(_data.Query<Domain.Customers.Customer>().Where(c => c.DeletedUtc != null)
                .OrderBy(c => c.Name).Select(c => new DeletedRecordDto(c.Id, "", c.Name, c.DeletedUtc!.Value, _data.Query<Domain.Users.User>().Where(u => u.Id == c.DeletedById).Select(u => u.DisplayName).FirstOrDefault() ?? "")), ct),
            MasterKind.Supplier => _data.ListAsync(_data.Query<Domain.Inventory.Supplier>().Where(s => s.DeletedUtc != null)
                .OrderBy(s => s.Name).Select(s => new DeletedRecordDto(s.Id, s.TaxId ?? "", s.Name, s.DeletedUtc!.Value, _data.Query<Domain.Users.User>().Where(u => u.Id == s.DeletedById).Select(u => u.DisplayName).FirstOrDefault() ?? "")), ct),
            MasterKind.User => _data.ListAsync(_data.Query<Domain.Users.User>().Where(u => u.DeletedUtc != null)
                .OrderBy(x => x.DisplayName).Select(x => new DeletedRecordDto(x.Id, "", x.DisplayName, x.DeletedUtc!.Value, _data.Query<Domain.Users.User>().Where(u => u.Id == x.DeletedById).Select(u => u.DisplayName).FirstOrDefault() ?? "")), ct),
            MasterKind.CashConcept => _data.ListAsync(_data.Query<Domain.Cash.CashConcept>().Where(c => c.DeletedUtc != null)
                .OrderBy(c => c.Name).Select(c => new DeletedRecordDto(c.Id, "", c.Name, c.DeletedUtc!.Value, _data.Query<Domain.Users.User>().Where(u => u.Id == c.DeletedById).Select(u => u.DisplayName).FirstOrDefault() ?? "")), ct),
            _ => null!,
        };
        // Kinds other than the six listed reach the null arm and are rejected here, before
        // anything is awaited.
        if (list is null)
        {
            throw new AppException(AppErrorKind.Validation, "delete.kind", "Este tipo de registro no tiene papelera.");
        }
        // Awaited only after the null check, because awaiting a null task would throw a
        // NullReferenceException instead of the validation error.
        return await list;
    }

    /// <summary>
    /// Restores a deleted record: undeletes it only when nothing else
    /// took its code and, for a family's parent, its variants come back with it.
    /// </summary>
    public async Task<DeletionResultDto> RestoreAsync(Actor actor, MasterKind kind, Guid id, CancellationToken ct = default)
    {
        RequirePermission(actor, kind);
        // Assigned in every case that breaks out of the switch; the default case throws, so name
        // is always set when the audit line is reached.
        string name;
        // Left null for kinds that need no extra instruction; the fallback text "{name}
        // restaurado." is then used in the result.
        string? message = null;
        switch (kind)
        {
            case MasterKind.Product:
            {
                // Throws NotFound both when the id does not exist and when the row is still live.
                var product = await DeletedAsync(_data.Query<Domain.Catalog.Product>().Where(p => p.Id == id), ct);
                // The code comes back together: giving it to another record right
                // away would make the row impossible to tell apart.
                if (await _data.AnyAsync(_data.Query<Domain.Catalog.Product>().Where(p => p.Code == product.Code && p.DeletedUtc == null), ct))
                {
                    throw AppException.Conflict("restore.code_taken",
                        $"El código {product.Code} ya lo usa otro producto. Cámbiele el código a ese producto antes de restaurar.");
                }
                // The parent is restored first. A variant whose code is taken is skipped below
                // without an error, so the parent comes back even if some of its variants cannot.
                product.Restore();
                // Only a variant template brings back children, and it brings back every deleted
                // child, including one deleted on its own before the parent.
                if (product.Kind == Domain.Catalog.ProductKind.VariantTemplate)
                {
                    // Its variants come back with it, except where the code was retaken.
                    var variants = await _data.ListAsync(_data.Query<Domain.Catalog.Product>()
                        .Where(p => p.ParentId == product.Id && p.DeletedUtc != null), ct);
                    // Each variant is checked on its own: with three deleted variants, one of
                    // whose codes is now used by a live product, two are restored and one stays in
                    // the trash.
                    foreach (var variant in variants)
                    {
                        if (!await _data.AnyAsync(_data.Query<Domain.Catalog.Product>()
                            .Where(p => p.Code == variant.Code && p.DeletedUtc == null), ct))
                        {
                            variant.Restore();
                        }
                    }
                }
                // The code is prefixed, so the audit text and message name the product as "code
                // name".
                name = product.Code + " " + product.Name;
                break;
            }

            case MasterKind.Category:
            {
                var category = await DeletedAsync(_data.Query<Domain.Catalog.Category>().Where(c => c.Id == id), ct);
                // Categories are kept unique by name rather than by code, so the clash check
                // compares names.
                if (await _data.AnyAsync(_data.Query<Domain.Catalog.Category>().Where(c => c.Name == category.Name && c.DeletedUtc == null), ct))
                {
                    throw AppException.Conflict("restore.name_taken", $"Ya existe otra categoría llamada {category.Name}.");
                }
                category.Restore();
                name = category.Name;
                break;
            }

            case MasterKind.Customer:
            {
                var customer = await DeletedAsync(_data.Query<Domain.Customers.Customer>().Where(c => c.Id == id), ct);
                // Customers, suppliers, cash concepts and report templates are restored with no
                // uniqueness check.
                customer.Restore();
                name = customer.Name;
                break;
            }

            case MasterKind.Supplier:
            {
                var supplier = await DeletedAsync(_data.Query<Domain.Inventory.Supplier>().Where(s => s.Id == id), ct);
                supplier.Restore();
                name = supplier.Name;
                break;
            }

            case MasterKind.User:
            {
                var user = await DeletedAsync(_data.Query<Domain.Users.User>().Where(u => u.Id == id), ct);
                user.Restore();
                name = user.DisplayName;
                // The message tells the operator that the user comes back inactive and needs a new
                // PIN.
                message = $"{name} restaurado, inactivo: asígnele un PIN nuevo.";
                break;
            }

            case MasterKind.Waiter:
            {
                var waiter = await DeletedAsync(_data.Query<Domain.Restaurant.Waiter>().Where(w => w.Id == id), ct);
                if (await _data.AnyAsync(_data.Query<Domain.Restaurant.Waiter>().Where(w => w.Code == waiter.Code && w.DeletedUtc == null), ct))
                {
                    throw AppException.Conflict("restore.code_taken",
                        $"El código {waiter.Code} ya lo usa otro mesero. Cámbiele el código a ese mesero antes de restaurar.");
                }
                // Only when the waiter has an explicit branch list: the list is cut down to
                // branches still live, so with allowed {A, B} and B since deleted, the waiter
                // keeps {A}.
                if (waiter.BranchIds != null)
                {
                    // Materialised into a list so the query below can test membership with
                    // Contains.
                    var list = waiter.AllowedBranches.ToList();
                    var branches = await _data.ListAsync(
                        _data.Query<Domain.Inventory.Branch>().Where(b => list.Contains(b.Id) && b.DeletedUtc == null)
                            .Select(b => b.Id), ct);
                    waiter.SetBranches(branches);
                }
                waiter.Restore();
                name = waiter.Name;
                message = $"{name} restaurado, inactivo: actívelo para que se ofrezca al abrir mesas.";
                break;
            }

            case MasterKind.Seller:
            {
                var seller = await DeletedAsync(_data.Query<Domain.Sales.Seller>().Where(s => s.Id == id), ct);
                if (await _data.AnyAsync(_data.Query<Domain.Sales.Seller>().Where(s => s.Code == seller.Code && s.DeletedUtc == null), ct))
                {
                    throw AppException.Conflict("restore.code_taken",
                        $"El código {seller.Code} ya lo usa otro vendedor. Cámbiele el código a ese vendedor antes de restaurar.");
                }
                // Same branch trimming as for waiters, applied before Restore.
                if (seller.BranchIds != null)
                {
                    var list = seller.AllowedBranches.ToList();
                    var branches = await _data.ListAsync(
                        _data.Query<Domain.Inventory.Branch>().Where(b => list.Contains(b.Id) && b.DeletedUtc == null)
                            .Select(b => b.Id), ct);
                    seller.SetBranches(branches);
                }
                seller.Restore();
                name = seller.Name;
                message = $"{name} restaurado, inactivo: actívelo para que la caja lo ofrezca.";
                break;
            }

            case MasterKind.CashConcept:
            {
                var concept = await DeletedAsync(_data.Query<Domain.Cash.CashConcept>().Where(c => c.Id == id), ct);
                concept.Restore();
                name = concept.Name;
                message = $"{name} restaurado, inactivo: actívelo para que la caja lo ofrezca.";
                break;
            }

            case MasterKind.Currency:
            {
                var currency = await DeletedAsync(_data.Query<Domain.Currencies.Currency>().Where(c => c.Id == id), ct);
                // Currencies clash by code; a currency created again under the same code blocks
                // the restore of the deleted one.
                if (await _data.AnyAsync(_data.Query<Domain.Currencies.Currency>()
                    .Where(c => c.Code == currency.Code && c.DeletedUtc == null), ct))
                {
                    throw AppException.Conflict("restore.code_taken",
                        $"La moneda {currency.Code} ya está creada de nuevo.");
                }
                currency.Restore();
                name = currency.Name;
                message = $"{name} restaurada, inactiva: actívela para cobrar con ella.";
                break;
            }

            case MasterKind.ExchangeRateType:
            {
                var rateType = await DeletedAsync(_data.Query<Domain.Currencies.ExchangeRateType>().Where(t => t.Id == id), ct);
                if (await _data.AnyAsync(_data.Query<Domain.Currencies.ExchangeRateType>()
                    .Where(t => t.Code == rateType.Code && t.DeletedUtc == null), ct))
                {
                    throw AppException.Conflict("restore.code_taken",
                        $"El código {rateType.Code} ya lo usa otra tasa. Cámbiele el código a esa tasa antes de restaurar.");
                }
                // The rate lives with its currency: a live rate would point at a
                // currency that is deleted.
                if (!await _data.AnyAsync(_data.Query<Domain.Currencies.Currency>()
                    .Where(c => c.Code == rateType.CurrencyCode && c.DeletedUtc == null), ct))
                {
                    throw AppException.Conflict("restore.currency",
                        $"La moneda {rateType.CurrencyCode} de esta tasa está eliminada: restáurela primero.");
                }
                // SetOfficial(false) runs after Restore, so a restored rate never comes back
                // marked as official.
                rateType.Restore();
                rateType.SetOfficial(false);
                name = rateType.Name;
                message = $"{name} restaurada, inactiva y sin marcar como oficial.";
                break;
            }

            case MasterKind.ReportTemplate:
            {
                var template = await DeletedAsync(_data.Query<Domain.Common.ReportTemplate>().Where(t => t.Id == id), ct);
                template.Restore();
                name = template.Name;
                // The message reminds the operator that the template must be assigned again in
                // «Diseños de impresión» before it is used.
                message = $"{name} restaurado. Asígnelo de nuevo en «Diseños de impresión» si debe usarse.";
                break;
            }

            // Only the eleven kinds above can be restored; any other kind is rejected before
            // anything is audited or saved.
            default:
                throw new AppException(AppErrorKind.Validation, "restore.kind", "Ese registro eliminado no se restaura: créelo de nuevo.");
        }

        // The audit entry and the restored rows are saved by the one SaveChangesAsync call that
        // follows, so either both are stored or neither is.
        _audit.Add(new AuditEntry(_clock.UtcNow, AuditRestored, actor.UserId, null,
            actor.Terminal, Label(kind) + " " + name));
        await _uow.SaveChangesAsync(ct);
        // KeepsHistory is always false for a restore.
        return new DeletionResultDto(false, message ?? $"{name} restaurado.");
    }

    /// <summary>
    /// Adds the DeletedUtc filter to the caller's query and takes the first match. A missing row
    /// and a live row both end in the same NotFound error.
    /// </summary>
    private async Task<T> DeletedAsync<T>(IQueryable<T> query, CancellationToken ct) where T : class, IDeletable
        => await _data.FirstOrDefaultAsync(query.Where(e => e.DeletedUtc != null), ct)
            ?? throw AppException.NotFound("delete.not_found", "El registro no está en la papelera.");

    /// <summary>
    /// Sends each kind to its own plan builder. Only the Category and Brand builders receive
    /// moveTo. Any kind without an arm throws a validation error with code "delete.kind".
    /// </summary>
    private Task<Plan> PlanAsync(Actor actor, MasterKind kind, Guid id, CancellationToken ct, Guid? moveTo = null)
        => kind switch
        {
            MasterKind.Product => PrepareAsync(id, actor, ct),
            MasterKind.Category => CategoryPlanAsync(actor, id, moveTo, ct),
            MasterKind.Brand => BrandPlanAsync(id, moveTo, ct),
            MasterKind.Unit => UnitPlanAsync(id, ct),
            MasterKind.Customer => PlanCustomerAsync(id, actor, ct),
            MasterKind.Supplier => SupplierPlanAsync(actor, id, ct),
            MasterKind.User => UserPlanAsync(actor, id, ct),
            MasterKind.ModifierGroup => ModifierGroupPlanAsync(id, ct),
            MasterKind.DiningZone => ZonePlanAsync(actor, id, ct),
            MasterKind.DiningTable => TablePlanAsync(actor, id, ct),
            MasterKind.KitchenStation => StationPlanAsync(actor, id, ct),
            MasterKind.Reservation => ReservationPlanAsync(id, ct),
            MasterKind.PriceRule => PriceRulePlanAsync(id, ct),
            MasterKind.Coupon => CouponPlanAsync(actor, id, ct),
            MasterKind.Branch => BranchPlanAsync(actor, id, ct),
            MasterKind.Warehouse => Preview(id, actor, ct),
            MasterKind.CashRegister => RegisterPlanAsync(actor, id, ct),
            MasterKind.PriceList => PriceListPlanAsync(id, ct),
            MasterKind.TaxRate => TaxRatePlanAsync(id, ct),
            MasterKind.RetentionConcept => RetentionPlanAsync(id, ct),
            MasterKind.PaymentMethod => PaymentMethodPlanAsync(actor, id, ct),
            MasterKind.NumberingRange => RangePlanAsync(actor, id, ct),
            MasterKind.LedgerAccount => LedgerAccountPlanAsync(id, ct),
            MasterKind.SocialSecurityEntity => SocialEntityPlanAsync(id, ct),
            MasterKind.Employee => PlanEmployeeAsync(id, actor, ct),
            MasterKind.EmployeeRecurringItem => RecurringItemPlanAsync(id, ct),
            MasterKind.Integration => IntegrationPlanAsync(id, ct),
            MasterKind.Terminal => TerminalPlanAsync(actor, id, ct),
            MasterKind.Campaign => CampaignPlanAsync(id, ct),
            MasterKind.Seller => SellerPlanAsync(actor, id, ct),
            MasterKind.CashConcept => CashConceptPlanAsync(actor, id, ct),
            MasterKind.StockPolicy => StockPolicyPlanAsync(id, ct),
            MasterKind.Waiter => WaiterPlanAsync(actor, id, ct),
            MasterKind.DisplayAd => DisplayAdPlanAsync(id, ct),
            MasterKind.Role => RolePlanAsync(actor, id, ct),
            MasterKind.LabelScale => LabelScalePlanAsync(actor, id, ct),
            MasterKind.Currency => CurrencyPlanAsync(actor, id, ct),
            MasterKind.ExchangeRateType => RateTypePlanAsync(actor, id, ct),
            MasterKind.ControlNumberRange => ControlRangePlanAsync(actor, id, ct),
            MasterKind.ReportTemplate => ReportTemplatePlanAsync(actor, id, ct),
            _ => throw new AppException(AppErrorKind.Validation, "delete.kind", "Ese tipo de registro no se puede eliminar."),
        };

    /// <summary>
    /// True when any product of the family was created in the last 30 days and
    /// billing document numbers have already been issued.
    /// </summary>
    private async Task<bool> MaybeInOfflineSaleAsync(List<Domain.Catalog.Product> family, CancellationToken ct)
    {
        // The window is the 30 days before the current UTC time taken from the clock.
        var since = _clock.UtcNow.AddDays(-30);
        // CreatedUtc returns null for ids that are not version 7, so such products never count as
        // recent. If the family has two products and one was created ten days ago, anyRecent is
        // true.
        var anyRecent = family.Any(p => CreatedUtc(p.Id) is { } at && at >= since);
        // When no product in the family is recent, false is returned without querying document
        // series.
        if (!anyRecent)
        {
            return false;
        }
        // Looks at every offline-ticket series, not only those linked to this family. A series
        // whose NextNumber has gone past 1 counts as having issued numbers, so NextNumber 5 gives
        // true and NextNumber 1 gives false.
        var offlineNumbers = await _data.AnyAsync(
            _data.Query<Domain.Cash.DocumentSeries>().Where(s => s.Kind == Domain.Cash.SeriesKind.OfflineTicket && s.NextNumber > 1L), ct);
        return offlineNumbers;
    }

    /// <summary>When a row was created, or null for one that predates versioned ids.</summary>
    internal static DateTime? CreatedUtc(Guid id)
    {
        // Format "N" gives 32 lowercase hex digits without hyphens, so index 12 is the version
        // digit. A random version 4 id has '4' there and yields null. With leading digits
        // 0000000003e8, the result is 1000 ms after the Unix epoch.
        var hex = id.ToString("N");
        // A time-ordered (version 7) id keeps its creation time in the first
        // 48 bits: the check keeps us from reading one as a date.
        return hex[12] == '7' ? DateTime.UnixEpoch.AddMilliseconds(Convert.ToInt64(hex[..12], 16)) : null;
    }
}
