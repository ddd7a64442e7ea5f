/*
 * Lists the recorded purchases, filtered by date range and search text, and reloads on every
 * change. It fetches 101 rows, which DocumentFilterBar.Cut splits into the rows shown and the
 * _more flag. Each row can open its document preview or its corrections dialog.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// La lista de las compras registradas: cada una abre su documento, y sus correcciones en
/// <see cref="PurchaseCorrectionsDialog"/>.
/// </summary>
[RequirePermission("purchases.receive")]
[Route("/compras/entradas")]
public partial class Purchases
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private IDesignedDocumentsClient Designs { get; set; } = default!;
    [Inject] private IInventoryClient Inventory { get; set; } = default!;

    private IReadOnlyList<PurchaseDto> _rows = [];
    /// <summary>
    /// Starts from DocumentFilterBar's recent range rather than every date.
    /// </summary>
    private DateRange? _range = DocumentFilterBar.Recent();
    private string? _search;
    private bool _more;
    private bool _loading;

    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>Pide uno de más para saber si hay más de los que se muestran.</summary>
    private async Task LoadAsync()
    {
        // Here 101 is the first, positional argument, where the purchase-order list passes it as
        // take.
        _loading = true;
        try
        {
            (_rows, _more) = DocumentFilterBar.Cut(await Inventory.GetPurchasesAsync(101,
                from: DocumentFilterBar.From(_range), to: DocumentFilterBar.To(_range), search: DocumentFilterBar.Text(_search)));
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Each setter stores its filter and reloads immediately.
    /// </summary>
    private Task RangeChanged(DateRange? r) { _range = r; return LoadAsync(); }
    private Task SearchChanged(string? s) { _search = s; return LoadAsync(); }

    /// <summary>
    /// The preview is handed to DocumentPreview together with the designs client.
    /// </summary>
    private Task PreviewAsync(PurchaseDto p) => DocumentPreview.PurchaseAsync(Dialogs, Designs, p);

    /// <summary>
    /// The dialog's result is never awaited, so the list does not reload after corrections.
    /// </summary>
    private Task CorrectionsAsync(PurchaseDto p) => Dialogs.ShowAsync<PurchaseCorrectionsDialog>("Correcciones de " + p.Number,
        new DialogParameters<PurchaseCorrectionsDialog> { { x => x.PurchaseId, p.Id } },
        new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
}
