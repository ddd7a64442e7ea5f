using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;
using MudBlazor;

namespace Lanverex.UI.Pages.Purchases;

[RequirePermission(Permissions.PurchasesReturns)]
public partial class SupplierCreditNotes
{
    [Inject] private IDesignedDocumentsClient Designs { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private IPurchaseReturnClient Returns { get; set; } = default!;

    private IReadOnlyList<PurchaseReturnDto> _items = Array.Empty<PurchaseReturnDto>();
    private string? _search;
    /// <summary>
    /// Opens on a recent window by default; a null _to leaves the upper end of the range open.
    /// </summary>
    private DateTime? _from = DocumentFilterBar.Recent().Start;
    private DateTime? _to;
    private bool _loading = true;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            // Only the date part is sent, so time of day is dropped. creditNotes: true limits
            // results to credit notes. If an ApiException occurs, the previous _items stay on
            // screen.
            _items = await Returns.GetPurchaseReturnsAsync(_search, _from.HasValue ? DateOnly.FromDateTime(_from.Value) : null, _to.HasValue ? DateOnly.FromDateTime(_to.Value) : null, creditNotes: true);
        }
        catch (ApiException e) { Snackbar.Add(e.Message, Severity.Error); }
        finally { _loading = false; }
    }
}
