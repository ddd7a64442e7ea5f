/*
 * Blazor page for physical inventory counts, with two modes. Without a CountId it loads the user's
 * warehouses and categories plus a filtered page of counts. With a CountId it loads one count and
 * lets the user scan codes, type quantities, reconcile or cancel. Each action that changes a count
 * is followed by a fresh read from the server, or uses the count the server returns, instead of
 * editing local state. ApiException failures become snackbars and never escape the handlers.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// El conteo físico: la lista de conteos y cada conteo, con el escáner: escanear, volver a escanear el mismo
/// código (la línea suma la cantidad) o digitar la cantidad, que asienta igual.
/// </summary>
[RequirePermission("inventory.counts")]
[Route("/inventario/conteos")]
[Route("/inventario/conteos/{CountId:guid}")]
public partial class Counts
{
    [Inject] private SupervisorPrompt Supervisor { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ICatalogClient Catalog { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = default!;

    /// <summary>El conteo abierto; si es null, la lista.</summary>
    [Parameter] public Guid? CountId { get; set; }

    private IReadOnlyList<WarehouseDto> _warehouses = [];
    private IReadOnlyList<CategoryDto> _categories = [];
    private IReadOnlyList<CountDto> _counts = [];
    private DateRange _range = DocumentFilterBar.Recent();
    private string? _search;
    private bool _more;
    /// <summary>
    /// The open count. It stays null in list mode, and the detail actions dereference it with the
    /// null-forgiving operator.
    /// </summary>
    private CountDto? _count;
    /// <summary>
    /// The line returned by the most recent scan. Typed quantities in SetAsync do not change it.
    /// </summary>
    private CountLineDto? _last;

    // El escaneo: el mismo principio que la caja. Cada lectura suma la cantidad, y el campo se vacía
    // y vuelve a tomar el foco para la siguiente.
    private MudTextField<string>? _scanField;
    private string? _scan;
    /// <summary>
    /// Quantity sent with each scan, unless the scanned text carries its own quantity before an
    /// asterisk.
    /// </summary>
    private decimal _qty = 1m;
    /// <summary>
    /// When on, Lines hides uncounted lines and counted lines whose difference is zero.
    /// </summary>
    private bool _onlyDiff;

    /// <summary>
    /// Runs whenever parameters change, so navigating between the list and a count reuses the same
    /// instance. In detail mode the list fields keep whatever they already held.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        try
        {
            if (CountId is { } id) _count = await Inventory.GetCountAsync(id);
            else
            {
                _warehouses = await Stores.GetMyWarehousesAsync();
                _categories = await Catalog.GetCategoriesAsync();
                await LoadCountsAsync();
            }
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>Pide máximo uno de más para saber si hay una página siguiente.</summary>
    private async Task LoadCountsAsync()
    {
        var (items, more) = DocumentFilterBar.Cut(await Inventory.GetCountsAsync(
            from: DocumentFilterBar.From(_range), to: DocumentFilterBar.To(_range),
            search: DocumentFilterBar.Text(_search), take: 101));
        // Both fields are replaced only after the call succeeds. On ApiException the previous list
        // and flag remain.
        _counts = items;
        _more = more;
    }

    private async Task ReloadCountsAsync()
    {
        try { await LoadCountsAsync(); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>
    /// The new filter is stored before reloading, so a failed reload leaves the new filter showing
    /// next to the old rows.
    /// </summary>
    private Task RangeChanged(DateRange r) { _range = r; return ReloadCountsAsync(); }
    private Task SearchChanged(string s) { _search = s; return ReloadCountsAsync(); }

    /// <summary>
    /// An applied count with no adjustment number was reconciled without differences. Any state
    /// other than Open or Applied is labelled as annulled.
    /// </summary>
    private static string StateLabel(CountDto c) => c.Status switch
    {
        CountState.Open => "Abierto",
        CountState.Applied => c.AdjustmentNumber is null ? "Conciliado sin diferencias" : $"Conciliado · {c.AdjustmentNumber}",
        _ => "Anulado"
    };

    private void OpenRow(TableRowClickEventArgs<CountDto> e) => Nav.NavigateTo($"inventario/conteos/{e.Item.Id}");

    private async Task NewAsync()
    {
        var result = await Dialogs.ShowAsync<OpenCountDialog>("Nuevo conteo", new DialogParameters<OpenCountDialog>
        {
            { x => x.Warehouses, _warehouses },
            { x => x.Categories, _categories }
        }, new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        var res = await result.Result;
        // Navigates only when the dialog was confirmed and returned a CountDto. A cancel or any
        // other result does nothing.
        if (res is { Canceled: false } && res.Data is CountDto count)
            Nav.NavigateTo($"inventario/conteos/{count.Id}");
    }

    private async Task OnScanKey(KeyboardEventArgs e)
    {
        // Only Enter with non-blank text submits, so partial input from a scanner is left alone.
        if (e.Key != "Enter" || string.IsNullOrWhiteSpace(_scan)) return;
        var code = _scan.Trim();
        var qty = _qty;
        // 12*código, como en la caja: la cantidad va antes del asterisco.
        var star = code.IndexOf('*');
        // Example: "12*7501" sends quantity 12 and code "7501". A leading asterisk (star = 0), or
        // a prefix that does not parse, sends the whole text, asterisk included, with _qty.
        if (star > 0 && PosState.TryParseNumber(code[..star], out var typed)) { qty = typed; code = code[(star + 1)..]; }
        // Cleared before the await, so the field empties even when the server rejects the code.
        _scan = string.Empty;
        try
        {
            // The last argument is false here and true in SetAsync, the typed-quantity path. The
            // scan is sent by code with no product id.
            _last = await Inventory.ScanCountAsync(_count!.Id, new CountScanRequest(code, null, qty, false));
            _count = await Inventory.GetCountAsync(_count.Id);   // el avance y la diferencia desde el servidor
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
        // Focus returns after both success and failure, so the next read can follow at once.
        if (_scanField is not null) await _scanField.FocusAsync();
    }

    private async Task SetAsync(CountLineDto line, decimal? value)
    {
        // A cleared field yields null, and nothing is sent.
        if (value is null) return;
        try
        {
            // Sent by product id with no code, carrying the typed value as the quantity.
            await Inventory.ScanCountAsync(_count!.Id, new CountScanRequest(null, line.ProductId, value.Value, true));
            _count = await Inventory.GetCountAsync(_count.Id);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
    }

    private async Task ApplyAsync()
    {
        // Only an explicit true continues. Cancel or dismissal returns before any server call.
        if (await ConfirmDialogs.ConfirmAsync(Dialogs, "Conciliar conteo",
                "Se ajustará el inventario de lo contado a lo que indica el conteo. Lo que no se contó no se toca. ¿Continuar?",
                "Conciliar") != true) return;
        try
        {
            Guid? authorizedBy = null;
            // The supervisor prompt appears only when the count is flagged. Otherwise authorizedBy
            // stays null. A declined prompt returns without applying.
            if (_count!.NeedsAuthorization)
            {
                var (ok, supervisor) = await Supervisor.EnsureAsync("inventory.manage",
                    $"Conciliar conteo {_count.Number} con diferencias grandes");
                if (!ok) return;
                authorizedBy = supervisor;
            }
            // The returned count replaces _count, so its status and adjustment number are up to
            // date for the message below.
            _count = await Inventory.ApplyCountAsync(_count.Id, new(authorizedBy));
            Snackbar.Add(_count.AdjustmentNumber is null
                ? "Conteo conciliado: no hubo diferencias."
                : $"Conteo conciliado con el ajuste {_count.AdjustmentNumber}.", Severity.Success);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
    }

    private async Task CancelAsync()
    {
        // The message reports how many products were counted out of the total before the user
        // confirms losing them.
        if (await ConfirmDialogs.ConfirmAsync(Dialogs, $"Anular conteo {_count!.Number}",
                $"Se pierde lo contado ({_count.Counted} de {_count.Total} productos). No se puede deshacer.",
                "Anular", null, "Volver", null, ConfirmTone.Danger) != true) return;
        // On failure _count keeps its previous state.
        try { _count = await Inventory.CancelCountAsync(_count.Id); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
    }

    /// <summary>Las líneas a ver, según el switch solo diferencias.</summary>
    private IEnumerable<CountLineDto> Lines => _count!.Lines.Where(l => !_onlyDiff || (l.Counted.HasValue && l.Difference != 0m));
}
