/*
 * Lists purchase orders, filtered by date range, search text and an open-only switch; each filter
 * change reloads at once. The request takes 101 rows, and DocumentFilterBar.Cut splits the answer
 * into the rows to show and the _more flag. Errors appear as snackbar messages.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>La lista de las órdenes de compra; cada una abre su hoja.</summary>
[RequirePermission("purchases.orders")]
[Route("/inventario/ordenes")]
public partial class PurchaseOrders
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = default!;

    private IReadOnlyList<PurchaseOrderDto> _rows = [];
    /// <summary>
    /// Starts from DocumentFilterBar's recent range rather than every date.
    /// </summary>
    private DateRange? _range = DocumentFilterBar.Recent();
    private string? _search;
    private bool _openOnly;
    private bool _more;
    private bool _loading;

    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>Pide uno de más para saber si hay más de los que se muestran.</summary>
    private async Task LoadAsync()
    {
        // While loading, _rows keeps its previous contents until the new ones arrive.
        _loading = true;
        try
        {
            (_rows, _more) = DocumentFilterBar.Cut(await Inventory.GetPurchaseOrdersAsync(_openOnly,
                from: DocumentFilterBar.From(_range), to: DocumentFilterBar.To(_range),
                search: DocumentFilterBar.Text(_search), take: 101));
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Each setter stores its filter and reloads immediately, so the list always matches the
    /// controls.
    /// </summary>
    private Task RangeChanged(DateRange? r) { _range = r; return LoadAsync(); }
    private Task SearchChanged(string? s) { _search = s; return LoadAsync(); }
    private Task OpenOnlyChanged(bool v) { _openOnly = v; return LoadAsync(); }

    /// <summary>
    /// Any state not named above shows as Anulada.
    /// </summary>
    private static string StateLabel(PurchaseOrderState s) => s switch
    {
        PurchaseOrderState.Draft => "Borrador",
        PurchaseOrderState.Sent => "Enviada",
        PurchaseOrderState.PartiallyReceived => "Recibida en parte",
        PurchaseOrderState.Received => "Recibida",
        _ => "Anulada",
    };
}
