/*
 * Backs a dialog that creates or edits a price rule. On initialization it loads categories, brands
 * and branches, then copies an existing Rule into local fields, converting its dates and times to
 * picker-friendly types. Changing scope clears the target, product and brand selections. Saving
 * picks the target by scope, converts values back to TimeOnly and DateOnly, and sends the request
 * with the rule's id. It then closes the dialog with the saved rule, or shows the API error
 * message.
 */
using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;
using MudBlazor;

namespace Lanverex.UI.Pages.Restaurant;

public partial class PriceRuleDialog
{
    private string? _name;
    private int _scope = 1;
    private int _kind = 1;
    private int _days = 127;
    private int _buy = 2;
    private int _pay = 1;
    private decimal _value = 10m;
    private TimeSpan? _start = new(17, 0, 0);
    private TimeSpan? _end = new(19, 0, 0);
    private DateTime? _from;
    private DateTime? _to;
    private int _priority;
    private bool _stackable;
    private bool _active = true;
    private string? _error;
    private Guid? _target;

    private IReadOnlyList<CategoryDto> _categories = Array.Empty<CategoryDto>();

    private ProductOption? _product;
    private IReadOnlyList<ProductBrandDto> _brandList = Array.Empty<ProductBrandDto>();
    private IReadOnlyCollection<Guid> _brands = new HashSet<Guid>();

    private IReadOnlyList<BranchDto> _branchList = Array.Empty<BranchDto>();
    private IReadOnlyCollection<Guid> _branchIds = new HashSet<Guid>();

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter] public PriceRuleDto? Rule { get; set; }

    [Inject] private IStoreClient Stores { get; set; } = default!;
    [Inject] private ICatalogMasterClient Master { get; set; } = default!;
    [Inject] private ICatalogClient Catalog { get; set; } = default!;
    [Inject] private IPromotionsClient Promotions { get; set; } = default!;

    private async Task LoadBranchesAsync()
    {
        try
        {
            var all = await Stores.GetBranchesAsync();
            // Keeps active branches plus any the rule already references, so an inactive branch
            // assigned to this rule still shows. This relies on _branchIds being filled first.
            _branchList = all.Where(b => b.IsActive || _branchIds.Contains(b.Id)).ToList();
        }
        catch (ApiException) { _branchList = Array.Empty<BranchDto>(); }
    }

    protected override async Task OnInitializedAsync()
    {
        try { _categories = await Catalog.GetCategoriesAsync(); }
        catch (ApiException) { }

        try { _brandList = (await Master.GetBrandsAsync()).OrderBy(b => b.Name).ToList(); }
        catch (ApiException) { }

        // Must run before LoadBranchesAsync, whose filter reads _branchIds.
        if (Rule?.BranchIds is { } branchIds) _branchIds = new HashSet<Guid>(branchIds);
        await LoadBranchesAsync();

        if (Rule is null) return;
        _name = Rule.Name;
        _scope = Rule.Scope;
        _kind = Rule.Kind;
        _value = Rule.Value;
        _days = Rule.DaysMask;
        _target = Rule.TargetId;
        _active = Rule.IsActive;
        // A stored count of zero or below falls back to the defaults 2 and 1.
        _buy = Rule.BuyQuantity > 0 ? Rule.BuyQuantity : 2;
        _pay = Rule.PayQuantity > 0 ? Rule.PayQuantity : 1;
        _priority = Rule.Priority;
        _stackable = Rule.Stackable;
        _start = Rule.StartTime.ToTimeSpan();
        _end = Rule.EndTime.ToTimeSpan();
        // Dates become midnight DateTime values for the pickers; SaveAsync keeps only the date
        // part when converting back.
        _from = Rule.ValidFrom?.ToDateTime(TimeOnly.MinValue);
        _to = Rule.ValidTo?.ToDateTime(TimeOnly.MinValue);
        // Rebuilds the selected product from the stored id and display name (empty if none), so
        // the picker shows it without a search.
        if (Rule.Scope == 3 && Rule.TargetId is { } targetProduct)
            _product = new ProductOption(targetProduct, Rule.Target ?? "");
        if (Rule.Scope == 4)
            _brands = new HashSet<Guid>(Rule.BrandIds ?? Array.Empty<Guid>());
    }

    private void ScopeChanged(int scope)
    {
        _scope = scope;
        _target = null;
        _product = null;
        _brands = new HashSet<Guid>();
        // Kind 2 is only kept under scope 3; switching to any other scope resets it to 1.
        if (scope != 3 && _kind == 2) _kind = 1;
    }

    private async Task<IEnumerable<ProductOption>> SearchAsync(string text, CancellationToken ct)
    {
        // Blank input returns no options without calling the API.
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<ProductOption>();
        // An API failure yields an empty option list instead of an exception.
        try
        {
            var hits = await Catalog.SearchPosProductsAsync(text, 15, ct);
            return hits.Select(p => new ProductOption(p.Id, p.Name));
        }
        catch (ApiException) { return Array.Empty<ProductOption>(); }
    }

    private async Task SaveAsync()
    {
        // Scope 3 uses the picked product's id and scope 2 uses _target. Every other scope sends
        // null; scope 4 sends its brand list instead.
        var target = _scope switch
        {
            3 => _product?.Id,
            2 => _target,
            _ => null
        };

        // Missing times are sent as midnight. Brand ids are sent only for scope 4, while branch
        // ids are always sent.
        var request = new SavePriceRuleRequest(
            _name ?? "", _scope, target, _kind, _value, _days,
            TimeOnly.FromTimeSpan(_start ?? TimeSpan.Zero),
            TimeOnly.FromTimeSpan(_end ?? TimeSpan.Zero),
            _from is { } f ? DateOnly.FromDateTime(f) : null,
            _to is { } t ? DateOnly.FromDateTime(t) : null,
            _active, _buy, _pay, _priority, _stackable,
            _scope == 4 ? _brands.ToList() : null,
            _branchIds.ToList());

        // On failure the dialog stays open and _error holds the exception message.
        try
        {
            // Rule?.Id is null when creating a new rule.
            var saved = await Promotions.SavePromotionRuleAsync(Rule?.Id, request);
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Item type for the product autocomplete, pairing an id with its display name.
    /// </summary>
    private sealed record ProductOption(Guid Id, string Name);
}
