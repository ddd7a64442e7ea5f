/*
 * Creates or edits a price list in a dialog: existing values are copied into local fields,
 * branches are loaded for selection, and saving sends the fields, then closes with the result or
 * keeps the API error.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Catalog;

public partial class PriceListDialog
{
    private string _name = string.Empty;
    private bool _active = true;
    private decimal? _minQuantity;
    private Guid? _branchId;
    private IReadOnlyList<BranchDto> _branches = Array.Empty<BranchDto>();
    private string? _error;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public PriceListDto? List { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // A null List means a new price list, so the field defaults stay.
        if (List is not null)
        {
            _name = List.Name; _active = List.IsActive;
            _minQuantity = List.MinQuantity;
            _branchId = List.BranchId;
        }
        try
        {
            var all = await Stores.GetBranchesAsync();
            // Inactive branches are dropped, except the one already assigned, so an existing
            // selection still appears.
            _branches = all.Where(b => b.IsActive || b.Id == _branchId).ToList();
        }
        catch (ApiException) { _branches = Array.Empty<BranchDto>(); }
    }

    private async Task SaveAsync()
    {
        try
        {
            // A zero, negative or empty minimum quantity is sent as null.
            var result = await Stores.SavePriceListAsync(
                List?.Id, new SavePriceListRequest(_name, _active,
                    _minQuantity is > 0 ? _minQuantity : null,
                    _branchId));
            MudDialog.Close(DialogResult.Ok(result));
        }
        catch (ApiException e) { _error = e.Message; }
    }
}
