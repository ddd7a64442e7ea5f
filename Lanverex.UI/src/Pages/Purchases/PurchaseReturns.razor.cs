/*
 * Loads purchase returns into the page when it initializes, filtered by optional search text and
 * date range, and shows an API failure as an error snackbar.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Purchases;

[RequirePermission("purchases.returns")]
[Route("/compras/devoluciones")]
public partial class PurchaseReturns
{
    [Inject] private IDesignedDocumentsClient Designs { get; set; } = null!;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    [Inject] private IDialogService Dialogs { get; set; } = null!;
    private IReadOnlyList<Lanverex.Contracts.PurchaseReturnDto> _items = Array.Empty<Lanverex.Contracts.PurchaseReturnDto>();
    /// <summary>
    /// The start date defaults to the start of DocumentFilterBar.Recent(), while the end date
    /// begins unset.
    /// </summary>
    private DateTime? _from = Lanverex.UI.Shared.DocumentFilterBar.Recent().Start;
    private DateTime? _to;
    private string? _search;
    private bool _loading = true;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            // Only the date part of each filter is kept. An unset filter is passed as null.
            _items = await Returns.GetPurchaseReturnsAsync(
                _search,
                _from is { } f ? DateOnly.FromDateTime(f) : null,
                _to is { } t ? DateOnly.FromDateTime(t) : null,
                false);
        }
        catch (ApiException ex)
        {
            // On failure _items keeps its previous value, so the last loaded list stays visible.
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _loading = false;
        }
    }

    [Inject]
    private IPurchaseReturnClient Returns { get; set; } = null!;
}
