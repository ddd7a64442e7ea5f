/*
 * Runs the page that enters an inventory voucher, either a stock-in or a stock-out, depending on
 * whether the current address contains "/egresos". On start it loads the user's active warehouses
 * and picks one, may restore a held document named by the "espera" query value from its JSON
 * payload, and then starts a SheetDraft that reads the model through Snapshot. Added products
 * become lines. On a serial-tracked line the quantity comes from a serial entry or pick dialog,
 * and changing the warehouse refreshes stock and cost on every line. Registering validates, pauses
 * the draft, sends the request with the held id, shows a preview and returns to the list.
 */
using System.Text.Json;

using Microsoft.AspNetCore.Components;

using MudBlazor;

using Lanverex.Contracts;

using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

[RequirePermission("inventory.manage")]
public partial class VoucherSheet : ComponentBase, IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and the same options
    /// serialize snapshots and read held payloads, so a saved sheet loads back into the same shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private VoucherSheetModel _m = new();
    private IReadOnlyList<WarehouseDto> _warehouses = [];
    /// <summary>
    /// Held document behind this sheet, taken from the restored document or from the draft's
    /// Created event, and sent with the register request.
    /// </summary>
    private Guid? _heldId;
    private string? _error;
    private bool _busy;
    private SheetDraft? _draft;
    private SheetDraftGuard _guard = null!;

    [Inject] private IDesignedDocumentsClient Designs { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private IHeldDocumentClient Held { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;
    [Inject] private IInventoryAdvancedClient Advanced { get; set; } = default!;
    [Inject] private IInventoryVoucherClient Vouchers { get; set; } = default!;

    /// <summary>Documento en espera del que se levantó esta hoja.</summary>
    [SupplyParameterFromQuery(Name = "espera")]
    public Guid? HeldFromQuery { get; set; }

    /// <summary>
    /// Worked out again on each access, and any case of "/egresos" counts:
    /// "/Inventario/EGRESOS/nuevo" is Out, and every other address is In.
    /// </summary>
    private VoucherDirection Direction =>
        Nav.Uri.Contains("/egresos", StringComparison.OrdinalIgnoreCase)
            ? VoucherDirection.Out : VoucherDirection.In;

    private bool IsIn => Direction == VoucherDirection.In;
    private string Noun => IsIn ? "ingreso" : "egreso";
    private string ListUrl => IsIn ? "inventario/ingresos" : "inventario/egresos";

    protected override async Task OnInitializedAsync()
    {
        // Without the permission the method returns early and _draft stays null, which Dispose
        // tolerates through its null check.
        if (!Session.Has("inventory.manage")) return;
        // This default only lasts when no held document is restored, because a restored payload
        // replaces the whole model, concept included.
        _m.Concept = IsIn ? VoucherConcept.OtherIn : VoucherConcept.OtherOut;

        try
        {
            var all = await Stores.GetMyWarehousesAsync();
            _warehouses = all.Where(w => w.IsActive).ToList();
        }
        catch (ApiException ex) { _error = ex.Message; }
        // Prefers the active warehouse flagged IsDefault, then the first active one, and is null
        // when none loaded or loading failed.
        _m.WarehouseId = _warehouses.FirstOrDefault(w => w.IsDefault)?.Id
                       ?? _warehouses.FirstOrDefault()?.Id;

        if (HeldFromQuery is { } held)
        {
            try
            {
                var doc = await Held.GetHeldDocumentAsync(held);
                // A null payload reads as "{}", giving an empty model with default values, and a
                // payload of JSON null keeps the current model.
                _m = JsonSerializer.Deserialize<VoucherSheetModel>(doc.Payload ?? "{}", Json) ?? _m;
                _heldId = doc.Id;
            }
            catch (ApiException ex) { _error = ex.Message; }
        }

        // The draft gets Snapshot as a callback rather than a value, so it can read the model as
        // it stands whenever it needs to.
        _draft = new SheetDraft(
            Held,
            IsIn ? HeldDocumentKind.StockIn : HeldDocumentKind.StockOut,
            Snapshot);
        _draft.Created += id => _heldId = id;
        // With no lines yet, Snapshot returns null, so the draft starts with no payload.
        _draft.Start(_heldId, Snapshot()?.Payload);
    }

    /// <summary>
    /// A sheet with no lines yields null. With three lines the summary is "3 productos", and the
    /// payload is the full model as JSON.
    /// </summary>
    private SheetDraft.Snapshot? Snapshot()
    {
        if (_m.Lines.Count == 0) return null;
        return new SheetDraft.Snapshot(
            VoucherConcepts.Title(Direction) + " · " + VoucherConcepts.Label(_m.Concept),
            $"{_m.Lines.Count} productos", Total, _m.Lines.Count,
            JsonSerializer.Serialize(_m, Json));
    }

    public void Dispose() => _draft?.Dispose();

    /// <summary>Cambiar de bodega cambia cuánto hay antes.</summary>
    private async Task WarehouseChanged(Guid? id)
    {
        _m.WarehouseId = id;
        // Quantities stay, so after a warehouse change Validate asks for serials again on every
        // serial-tracked stock-out line.
        if (!IsIn)
            // Sacar de otra bodega deshace la búsqueda de series.
            foreach (var l in _m.Lines.Where(l => l.TracksSerials)) l.Serials = null;
        // Lines are refreshed one at a time, one request each.
        foreach (var l in _m.Lines) await RefreshInfoAsync(l);
    }

    // ---------- Agregar productos ----------

    private async Task AddProductAsync(PosProductDto? p)
    {
        if (p is null) return;
        if (!p.TrackStock)
        {
            Snackbar.Add($"{p.Name} no controla inventario.", Severity.Warning);
            return;
        }

        // A repeated product merges into its line: serial lines reopen the dialog, and others go
        // up by one, so 2 becomes 3.
        var existing = _m.Lines.FirstOrDefault(l => l.ProductId == p.Id);
        if (existing is not null)
        {
            if (existing.TracksSerials) await SerialsAsync(existing);
            else
            {
                existing.Quantity += 1;
                Snackbar.Add($"{p.Name}: cantidad {PosState.Qty(existing.Quantity)}.", Severity.Info);
            }
            return;
        }

        // Serial-tracked lines start at zero because their quantity comes from the dialog.
        var line = new VoucherSheetLine
        {
            ProductId = p.Id, Code = p.Code, Name = p.Name, Unit = p.Unit,
            TracksLots = p.TracksLots, TracksSerials = p.TracksSerials,
            Quantity = p.TracksSerials ? 0 : 1
        };
        // Stock and cost are fetched before the line is added, so the line appears already filled.
        await RefreshInfoAsync(line);
        _m.Lines.Add(line);

        // Lo que tiene serie se cuenta una a una. Se agrega la línea antes
        // para que quede la cantidad que se contó; si el usuario cancela con
        // cero, se deshace.
        if (line.TracksSerials)
        {
            await SerialsAsync(line, askQuantityFirst: true);
            if (line.Quantity <= 0) _m.Lines.Remove(line);
        }
    }

    /// <summary>
    /// La cantidad y las series se piden juntas; la cantidad sale de lo
    /// que devuelve el diálogo.
    /// </summary>
    private async Task SerialsAsync(VoucherSheetLine line, bool askQuantityFirst = false)
    {
        if (IsIn)
        {
            // The dialog gets the quantity truncated to an int and the serials already entered,
            // and it asks for the quantity first only for a new line.
            var dialog = await Dialogs.ShowAsync<SerialEntryDialog>("Series o IMEI", new DialogParameters<SerialEntryDialog>
            {
                { x => x.ProductName, line.Name },
                { x => x.Quantity, (int)line.Quantity },
                { x => x.Initial, line.SerialList() },
                { x => x.AskQuantityFirst, askQuantityFirst }
            }, new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true, BackdropClick = false });
            var result = await dialog.Result;
            // A cancel leaves the line as it was, so a new line still at zero is removed by
            // AddProductAsync.
            if (result is null || result.Canceled) return;
            if (result.Data is SerialEntryResult entered)
            {
                line.Quantity = entered.Quantity;
                line.Serials = string.Join('\n', entered.Serials);
            }
        }
        else
        {
            // En una salida, la cantidad la pone la cuenta de las series que
            // se eligen. La búsqueda se acota a la bodega del documento.
            var dialog = await Dialogs.ShowAsync<SerialPickDialog>("Series o IMEI", new DialogParameters<SerialPickDialog>
            {
                { x => x.ProductName, line.Name },
                { x => x.ProductId, line.ProductId },
                { x => x.Warehouse, _warehouses.FirstOrDefault(w => w.Id == _m.WarehouseId)?.Name },
                { x => x.Initial, line.SerialList() },
                { x => x.ChosenTitle, "Salen en el egreso" }
            }, new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true, BackdropClick = false });
            var result = await dialog.Result;
            if (result is null || result.Canceled) return;
            if (result.Data is List<string> serials)
            {
                // Picking three serials sets the quantity to 3.
                line.Quantity = serials.Count;
                line.Serials = string.Join('\n', serials);
            }
        }
        // Redraws the page so the new quantity and serials show.
        StateHasChanged();
    }

    /// <summary>
    /// Costo promedio y existencia de la bodega; aquí solo se orienta al
    /// que digita.
    /// </summary>
    private async Task RefreshInfoAsync(VoucherSheetLine line)
    {
        // A failed lookup keeps the line's previous stock and cost and shows the message, and
        // adding the product still goes ahead.
        try
        {
            var info = await Advanced.GetPurchaseProductInfoAsync(line.ProductId, _m.WarehouseId);
            // Uses the stock of the chosen warehouse, and falls back to the overall stock when
            // that value is null.
            line.Stock = info.WarehouseStock ?? info.Stock;
            // En un ingreso manda el precio que se acuerda con el proveedor;
            // el promedio solo llena si quien digita no lo sabe aún.
            if (!IsIn || line.UnitCost == 0) line.UnitCost = info.AverageCost;
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    // ---------- Guardar ----------

    private string? Validate()
    {
        // Checks run in order and the first problem found is returned; null means the sheet can be
        // registered.
        if (_m.WarehouseId is null) return "Elija la bodega.";
        if (_m.Concept is VoucherConcept.Shrinkage or VoucherConcept.Damage
            && string.IsNullOrWhiteSpace(_m.Notes))
            return "Explique el motivo en las observaciones.";
        if (_m.Lines.Any(l => l.Quantity <= 0)) return "Todas las cantidades deben ser mayores que cero.";
        // The number of serials must equal the quantity truncated to an int, so a quantity of 3
        // with two serials asks for 3 series.
        foreach (var l in _m.Lines.Where(l => l.TracksSerials))
            if (l.SerialList().Count != (int)l.Quantity)
                return $"{l.Name}: registre {PosState.Qty(l.Quantity)} series.";
        // Lot numbers are required only on stock-in.
        if (IsIn && _m.Lines.Any(l => l.TracksLots && string.IsNullOrWhiteSpace(l.Lot)))
            return "Indique el lote de los productos que lo controlan.";
        return null;
    }

    private async Task RegisterAsync()
    {
        var problem = Validate();
        if (problem is not null) { _error = problem; return; }

        _busy = true; _error = null;
        // The draft is paused for the request and resumed only when the API rejects it. After a
        // success the page navigates away and Dispose releases the draft.
        await _draft.PauseAsync();
        try
        {
            // Unit cost is sent only on stock-in, expiry loses its time of day, serials go only
            // for serial-tracked lines, and HeldId links the voucher to its held document.
            var number = await Vouchers.RegisterVoucherAsync(new VoucherRequest(
                Direction, _m.Concept, _m.WarehouseId, _m.Notes,
                _m.Lines.Select(l => new VoucherLineInput(
                    l.ProductId, l.Quantity, IsIn ? l.UnitCost : null,
                    l.Lot, l.Expires is { } e ? DateOnly.FromDateTime(e) : null,
                    l.TracksSerials ? l.SerialList() : null)).ToList(),
                HeldId: _heldId));

            Snackbar.Add($"{VoucherConcepts.Title(Direction)} {number.Number} registrado por {PosState.Money(number.Total)}.", Severity.Success);
            await DocumentPreview.VoucherAsync(Dialogs, Designs, number);
            Nav.NavigateTo(ListUrl);
        }
        catch (ApiException ex) { _error = ex.Message; _draft.Resume(); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Each line is rounded to two decimals before summing, so 2 × 1.2345 = 2.469 adds 2.47.
    /// </summary>
    private decimal Total => _m.Lines.Sum(l => Math.Round(l.Quantity * l.UnitCost, 2));

    // ---------- El documento, como se guarda en espera ----------

    public sealed class VoucherSheetModel
    {
        public VoucherConcept Concept { get; set; }
        public Guid? WarehouseId { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// This model is what gets serialized into the held payload, so renaming a property breaks
        /// restoring older held sheets.
        /// </summary>
        public List<VoucherSheetLine> Lines { get; set; } = new();
    }

    public sealed class VoucherSheetLine
    {
        public Guid ProductId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Unit { get; set; } = "UND";
        public bool TracksLots { get; set; }
        public bool TracksSerials { get; set; }
        /// <summary>
        /// New serial-tracked lines override this default with zero.
        /// </summary>
        public decimal Quantity { get; set; } = 1;
        public decimal Stock { get; set; }
        public decimal UnitCost { get; set; }
        public string? Lot { get; set; }
        public DateTime? Expires { get; set; }
        /// <summary>
        /// Serial numbers are kept as one newline-joined string so they round-trip through the JSON
        /// payload.
        /// </summary>
        public string? Serials { get; set; }

        /// <summary>
        /// Splits on newline, comma or semicolon, trims, and drops empty entries, so "A1,
        /// A2;\n\nA3" gives A1, A2 and A3.
        /// </summary>
        public List<string> SerialList() =>
            (Serials ?? "").Split(new[] { '\n', ',', ';' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }
}
