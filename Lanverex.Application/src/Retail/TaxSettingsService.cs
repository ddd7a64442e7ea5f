using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;

namespace Lanverex.Application.Retail;

/// <summary>
/// The tax settings screen: which party sections the forms always open with, and the business's
/// retention concepts. Both feed straight into Billing, which validates a partner's fiscal data
/// and applies retentions to an invoice.
/// </summary>
public sealed class TaxSettingsService(IDataStore data, IUnitOfWork uow, ReferenceData reference)
{
    public async Task<PartySettingsDto> GetPartySettingsAsync(CancellationToken ct = default)
    {
        var b = await reference.BusinessAsync(ct);
        return new PartySettingsDto(b.RequireCustomerTaxData, b.RequireSupplierTaxData, b.RequireCustomerEmail);
    }

    /// <summary>
    /// Returns the settings as read back by GetPartySettingsAsync, so the caller sees what was
    /// stored.
    /// </summary>
    public async Task<PartySettingsDto> SavePartySettingsAsync(Actor actor, PartySettingsDto r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var b = await reference.BusinessAsync(ct);
        b.UpdateParties(r.RequireCustomerTaxData, r.RequireSupplierTaxData, r.RequireCustomerEmail);
        await uow.SaveChangesAsync(ct);
        return await GetPartySettingsAsync(ct);
    }

    public async Task<IReadOnlyList<RetentionDto>> GetRetentionsAsync(CancellationToken ct = default)
    {
        var business = await reference.BusinessAsync(ct);
        var town = business.TownCode;
        // Sorted by kind, then name. Each concept's town is compared against the business town.
        return (await data.ListAsync(
                data.Query<RetentionConcept>().OrderBy(r => r.Kind).ThenBy(r => r.Name), ct))
            .Select(r => ToDto(r, town)).ToList();
    }

    public async Task<RetentionDto> SaveRetentionAsync(Actor actor, Guid? id, SaveRetentionRequest r,
        CancellationToken ct = default)
    {
        actor.Require("settings.manage");

        RetentionConcept c;
        // A null id creates a concept. The Update below runs on both paths, so IsActive and the
        // other fields are set the same way for new and existing concepts.
        if (id is null)
        {
            c = new((RetentionKind)r.Kind, r.Name, r.RatePercent, r.MinBase);
            data.Add(c);
        }
        else
        {
            c = await data.FirstOrDefaultAsync(data.Query<RetentionConcept>().Where(x => x.Id == id), ct)
                ?? throw AppException.NotFound("retention.not_found", "La retención no existe.");
        }

        c.Update((RetentionKind)r.Kind, r.Name, r.RatePercent, r.MinBase, r.IsActive);
        // A null or empty town skips the catalog check; any other value must be a known DANE code.
        if (r.TownCode is { Length: > 0 } town && DaneCatalog.Find(town) is null)
            throw new AppException(AppErrorKind.Validation, "retention.town",
                "El municipio no está en la lista del DANE.");
        c.SetTown(r.TownCode);
        c.SetCode(r.Code);
        await uow.SaveChangesAsync(ct);

        // Loaded after saving only to compare the concept's town with the business town.
        var business = await reference.BusinessAsync(ct);
        return ToDto(c, business.TownCode);
    }

    public async Task<TaxDefaultsDto> GetTaxDefaultsAsync(CancellationToken ct = default)
    {
        var business = await reference.BusinessAsync(ct);
        var taxes = await data.ListAsync(data.Query<TaxRate>().Where(t => t.IsActive), ct);
        var vatResponsible = await VatResponsibleAsync(ct);
        var suggested = SuggestedTax(taxes, vatResponsible);

        // A stored pick for a tax that has since been deactivated falls back to the suggestion, the
        // same way an unset one does — the screen never opens on a value the pickers can't show.
        var stored = business.DefaultTaxRateId is { } picked && taxes.Any(t => t.Id == picked)
            ? (Guid?)picked
            : null;

        // Effective is the stored pick, else the suggestion. With nothing stored and IVA19 active,
        // both the suggested and the effective id are IVA19's.
        return new TaxDefaultsDto(
            stored, business.LiquorTaxEnabled, business.SugaryDrinkTaxEnabled, business.UltraProcessedTaxEnabled,
            suggested?.Id, stored ?? suggested?.Id, vatResponsible, business.LiquorTaxInvoiced);
    }

    public async Task<TaxDefaultsDto> SaveTaxDefaultsAsync(Actor actor, TaxDefaultsDto r,
        CancellationToken ct = default)
    {
        // This save needs catalog.manage, unlike the others here, which need settings.manage.
        actor.Require("catalog.manage");

        // The picker only offers tax names, but the value still has to point at a real, live one —
        // otherwise the save button would let a hand-edited request wedge the default in limbo.
        if (r.DefaultTaxRateId is { } picked && !await data.AnyAsync(
                data.Query<TaxRate>().Where(t => t.Id == picked && t.IsActive), ct))
            throw new AppException(AppErrorKind.Validation, "tax.default_invalid",
                "Elija un impuesto activo como impuesto por defecto.");

        var business = await reference.BusinessAsync(ct);

        // An additional tax only takes effect on a product that opts in (HasLiquorTax…). A turn-off is
        // refused while any product still carries it, so nothing is collected quietly and stops.
        await EnsureNotInUseAsync(business.LiquorTaxEnabled && !r.LiquorTax,
            p => p.HasLiquorTax, "el ICL", ct);
        await EnsureNotInUseAsync(business.SugaryDrinkTaxEnabled && !r.SugaryDrinkTax,
            p => p.HasSugaryDrinkTax, "el IBUA", ct);
        await EnsureNotInUseAsync(business.UltraProcessedTaxEnabled && !r.UltraProcessedTax,
            p => p.HasUltraProcessedTax, "el ICUI", ct);

        // Reached only when every turn-off check passed. A refused one leaves all settings
        // unchanged, the default tax included.
        business.UpdateTaxDefaults(
            r.DefaultTaxRateId, r.LiquorTax, r.SugaryDrinkTax, r.UltraProcessedTax, r.LiquorTaxInvoiced);
        await uow.SaveChangesAsync(ct);
        // Read back so the reply carries the recomputed suggestion and effective default.
        return await GetTaxDefaultsAsync(ct);
    }

    private async Task EnsureNotInUseAsync(bool turningOff, System.Linq.Expressions.Expression<Func<Product, bool>> uses,
        string name, CancellationToken ct)
    {
        // Only a tax that is enabled now and being switched off is checked. Turning one on or
        // leaving it as it is never queries products.
        if (!turningOff) return;
        var holders = await data.CountAsync(data.Query<Product>().Where(uses), ct);
        // One holder reads "1 producto tiene el ICL activo"; three read "3 productos tienen…".
        if (holders > 0)
            throw AppException.Conflict("tax.additional_in_use",
                $"{holders} producto{(holders == 1 ? " tiene" : "s tienen")} {name} activo. Desactívelo en esos productos antes de apagarlo para el negocio.");
    }

    /// <summary>Whether the business is VAT responsible: any regime but the non-responsible one ("49").
    /// A missing profile or a blank regime counts as responsible.</summary>
    private async Task<bool> VatResponsibleAsync(CancellationToken ct)
    {
        // Ordered by Id so the same profile is picked every time if several exist.
        var b = await data.FirstOrDefaultAsync(
            data.Query<BusinessProfile>().OrderBy(b => b.Id), ct);
        // Only regime "49" is non-responsible. No profile, or any other value including a blank
        // one, counts as responsible.
        return b is null || b.VatRegime != "49";
    }

    /// <summary>
    /// Which active tax a fresh entry defaults to — IVA19 where one exists, then the highest IVA, then the
    /// first active tax of any kind.
    /// For a VAT exempt business (group 49) the exempt rate comes first instead, then any 0% rate, then
    /// the first active tax.
    /// </summary>
    internal static TaxRate? SuggestedTax(IReadOnlyList<TaxRate> activeTaxes, bool vatResponsible)
        => vatResponsible
            ? activeTaxes.FirstOrDefault(t => t.Code == "IVA19")
              ?? activeTaxes.Where(t => t.Kind == TaxKind.Iva).MaxBy(t => t.Percent)
              ?? activeTaxes.FirstOrDefault()
            : activeTaxes.FirstOrDefault(t => t.Kind == TaxKind.Exempt)
              ?? activeTaxes.FirstOrDefault(t => t.Percent == 0)
              ?? activeTaxes.FirstOrDefault();

    /// <summary>The active tax a new line defaults to, by the same saved-then-suggested order the screens use.</summary>
    public async Task<Guid?> EffectiveDefaultTaxIdAsync(CancellationToken ct = default)
        => (await GetTaxDefaultsAsync(ct)).EffectiveTaxRateId;

    /// <summary>
    /// The flag before Code is true for a concept with no town or with the business's own town.
    /// </summary>
    public static RetentionDto ToDto(RetentionConcept r, string businessTown) => new(
        r.Id, (RetentionType)r.Kind, r.Name, r.RatePercent, r.MinBase, r.IsActive, r.TownCode,
        DaneCatalog.Find(r.TownCode)?.Name, r.TownCode is null || r.TownCode == businessTown, r.Code);
}
