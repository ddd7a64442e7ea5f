/*
 * Creates or edits one numbering range in a dialog. OnInitialized fills the form fields from an
 * existing Range, or else from a provider resolution, and otherwise keeps the defaults.
 * OnInitializedAsync loads the branches so the range can be limited to one branch. SaveAsync sends
 * the fields back and closes the dialog only on success.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
namespace Lanverex.UI.Pages.Admin;
public partial class NumberingRangeDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;
    [Inject] private IEInvoiceClient EInvoice { get; set; } = default!;
    /// <summary>Si viene null es una resolución nueva.</summary>
    [Parameter] public NumberingRangeDto? Range { get; set; }
    /// <summary>Las cajas de la empresa, para poder acotar el rango a una sola.</summary>
    [Parameter] public IReadOnlyList<RegisterAdminDto> Registers { get; set; } = Array.Empty<RegisterAdminDto>();
    /// <summary>La resolución traída del proveedor, para prellenar una nueva.</summary>
    [Parameter] public ProviderResolutionDto? FromProvider { get; set; }
    private EDocKind _kind = EDocKind.PosEquivalent;
    private string? _prefix;
    private string? _resolution;
    private DateTime? _resolutionDate = DateTime.Today;
    private DateTime? _validFrom = DateTime.Today;
    private DateTime? _validTo = DateTime.Today.AddYears(2);
    private long _from = 1, _to = 1000, _next = 1;
    private string? _technicalKey;
    /// <summary>
    /// Holds "c:{id}" for a register, "s:{id}" for a branch, or All.
    /// </summary>
    private string _usedBy = All;
    private IReadOnlyList<BranchDto> _branches = Array.Empty<BranchDto>();
    private const string All = "todas";

    /// <summary>
    /// Skips exactly two characters, so kind must be a single letter. For "s:{id}", Picked("s")
    /// returns the id and Picked("c") returns null.
    /// </summary>
    private Guid? Picked(string kind)
        => _usedBy.StartsWith(kind + ":") && Guid.TryParse(_usedBy[2..], out var id) ? id : null;
    private bool _active = true;
    private string? _error;
    private bool _busy;
    protected override async Task OnInitializedAsync()
    {
        // Las sucursales de la empresa, para poder acotar.
        try { _branches = await Stores.GetBranchesAsync(); }
        catch (ApiException) { /* sin lista solo quedan «todas las cajas» y las cajas */ }
    }

    /// <summary>
    /// Runs before OnInitializedAsync. Range takes priority, and the return stops provider data
    /// from overwriting it.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Range is not null)
        {
            _kind = Range.Kind;
            _prefix = Range.Prefix;
            _resolution = Range.ResolutionNumber;
            _technicalKey = Range.TechnicalKey;
            _from = Range.From;
            _to = Range.To;
            _next = Range.Next;
            // Date-only values become midnight DateTimes for the pickers.
            _resolutionDate = Range.ResolutionDate.ToDateTime(TimeOnly.MinValue);
            _validFrom = Range.ValidFrom.ToDateTime(TimeOnly.MinValue);
            _validTo = Range.ValidTo.ToDateTime(TimeOnly.MinValue);
            _active = Range.IsActive;
            // A register takes precedence over a branch when both ids are set.
            _usedBy = Range.RegisterId is { } rid ? $"c:{rid}"
                : Range.BranchId is { } bid ? $"s:{bid}" : All;
            return;
        }
        // Alta a partir de la resolución que trajo el proveedor: clave técnica,
        // números y vigencia tal como vinieron.
        if (FromProvider is { } r)
        {
            _kind = r.Kind;
            _prefix = r.Prefix;
            _resolution = r.ResolutionNumber;
            _technicalKey = r.TechnicalKey;
            _from = r.From;
            _to = r.To;
            // Keeps the next number from falling below From. From 1 and Current 0 give 1, while
            // Current 250 gives 250.
            _next = Math.Max(r.From, r.Current);
            // The resolution date is taken from the validity start.
            _resolutionDate = _validFrom = r.ValidFrom.ToDateTime(TimeOnly.MinValue);
            _validTo = r.ValidTo.ToDateTime(TimeOnly.MinValue);
        }
    }

    private async Task SaveAsync()
    {
        // Reset in finally, so a failed call also clears it.
        _busy = true;
        try
        {
            // A null Id creates a new range. Null dates fall back to today, and the technical key
            // is sent only for invoices.
            await EInvoice.SaveRangeAsync(Range?.Id, new SaveNumberingRangeRequest(
                _kind, _prefix ?? "", _from, _to, _resolution ?? "",
                DateOnly.FromDateTime(_resolutionDate ?? DateTime.Today),
                DateOnly.FromDateTime(_validFrom ?? DateTime.Today),
                DateOnly.FromDateTime(_validTo ?? DateTime.Today),
                _kind == EDocKind.Invoice ? _technicalKey : null,
                Picked("c"), _active,
                Next: _next == (Range?.Next ?? _from) ? null : _next,
                Picked("s")));
            // An ApiException skips this line, shows its message, and leaves the dialog open.
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (ApiException e) { _error = e.Message; }
        finally { _busy = false; }
    }
}
