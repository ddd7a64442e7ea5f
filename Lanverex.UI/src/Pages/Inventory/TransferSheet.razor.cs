/*
 * Runs a form for a stock transfer between two warehouses, where the form is either a new transfer
 * or a correction of a rejected one, and then sends it and shows the resulting document.
 * Initialization loads the warehouses and fills `_m` in one of three ways: with a default origin,
 * from a rejected transfer named in the query, or from a held draft. Every edit works on `_m`, and
 * `Snapshot` serializes that same model with `Json`, so a held payload can be read back by the
 * held-draft path. Send first validates the form, then routes a correction to the resend endpoint
 * and a new transfer to the send endpoint. `Document` is a static method that turns a stored
 * transfer into an export sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>Hoja del traslado: la mercancía sale de una bodega y queda en tránsito hasta que la otra la recibe.</summary>
public partial class TransferSheet : IDisposable
{
    /// <summary>
    /// Assigned only when initialization reaches the end, so it stays null on the correction path
    /// and whenever that path returns early; `Dispose` and `SendAsync` check for null before using
    /// it.
    /// </summary>
    private SheetDraft _draft;
    // La corrección: mismo asistente, cargado desde el traslado rechazado.
    private TransferDto? _correcting;
    /// <summary>
    /// Where the page navigates after a transfer is sent or resent.
    /// </summary>
    private const string ListUrl = "inventario/traslados";
    private SheetDraftGuard _guard;
    private PosSellersDto? _sellers;
    /// <summary>
    /// Id of the held document backing this form, taken from the loaded held document or from the
    /// draft's `Created` event.
    /// </summary>
    private Guid? _heldId;
    private string? _error;
    private bool _busy;
    /// <summary>
    /// The whole form state, and the object that is serialized as the draft payload and
    /// deserialized back from it.
    /// </summary>
    private TransferSheetModel _m = new();
    /// <summary>
    /// `_warehouses` holds every warehouse and is used to turn ids into names; `_mine` only feeds
    /// the default origin.
    /// </summary>
    private IReadOnlyList<WarehouseDto> _warehouses = Array.Empty<WarehouseDto>();
    private IReadOnlyList<WarehouseDto> _mine = Array.Empty<WarehouseDto>();
    /// <summary>
    /// The same web-default options are used to serialize and deserialize, so the property names of
    /// a held payload match when it is read back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private const string BackIcon = """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M19 11H7.83l4.88-4.88c.39-.39.39-1.03 0-1.42-.39-.39-1.02-.39-1.41 0l-6.59 6.59c-.39.39-.39 1.02 0 1.41l6.59 6.59c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L7.83 13H19c.55 0 1-.45 1-1s-.45-1-1-1z"/>""";
    private const string HoldIcon = """<g><rect fill="none" height="24" width="24"/></g><g><g><path d="M12,2C6.48,2,2,6.48,2,12s4.48,10,10,10s10-4.48,10-10S17.52,2,12,2z M10,16L10,16c-0.55,0-1-0.45-1-1V9 c0-0.55,0.45-1,1-1l0,0c0.55,0,1,0.45,1,1v6C11,15.55,10.55,16,10,16z M14,16L14,16c-0.55,0-1-0.45-1-1V9c0-0.55,0.45-1,1-1l0,0 c0.55,0,1,0.45,1,1v6C15,15.55,14.55,16,14,16z"/></g></g>""";
    private const string DeleteIcon = """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2H8c-1.1 0-2 .9-2 2v10zM18 4h-2.5l-.71-.71c-.18-.18-.44-.29-.7-.29H9.91c-.26 0-.52.11-.7.29L8.5 4H6c-.55 0-1 .45-1 1s.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1z"/>""";
    private const string SendIcon = """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M19.5 8H17V6c0-1.1-.9-2-2-2H3c-1.1 0-2 .9-2 2v9c0 1.1.9 2 2 2 0 1.66 1.34 3 3 3s3-1.34 3-3h6c0 1.66 1.34 3 3 3s3-1.34 3-3h1c.55 0 1-.45 1-1v-3.33c0-.43-.14-.85-.4-1.2L20.3 8.4c-.19-.25-.49-.4-.8-.4zM6 18c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm13.5-8.5l1.96 2.5H17V9.5h2.5zM18 18c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1z"/>""";
    private const string WarningIcon = """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M2.73 21h18.53c.77 0 1.25-.83.87-1.5l-9.27-16c-.39-.67-1.35-.67-1.73 0l-9.27 16c-.38.67.1 1.5.87 1.5zM13 18h-2v-2h2v2zm-1-4c-.55 0-1-.45-1-1v-2c0-.55.45-1 1-1s1 .45 1 1v2c0 .55-.45 1-1 1z"/>""";
    private const string RouteIcon = """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M6.14 11.86l-2.78 2.79c-.19.2-.19.51 0 .71l2.78 2.79c.31.32.85.09.85-.35V16H13c.55 0 1-.45 1-1s-.45-1-1-1H6.99v-1.79c0-.45-.54-.67-.85-.35zm14.51-3.21l-2.78-2.79c-.31-.32-.85-.09-.85.35V8H11c-.55 0-1 .45-1 1s.45 1 1 1h6.01v1.79c0 .45.54.67.85.35l2.78-2.79c.2-.19.2-.51.01-.7z"/>""";
    private const string ProductsIcon = """<g><rect fill="none" height="24" width="24"/></g><g><path d="M20,2H4C3,2,2,2.9,2,4v3.01C2,7.73,2.43,8.35,3,8.7V20c0,1.1,1.1,2,2,2h14c0.9,0,2-0.9,2-2V8.7c0.57-0.35,1-0.97,1-1.69V4 C22,2.9,21,2,20,2z M14,14h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,13.55,14.55,14,14,14z M20,7H4V4 h16V7z"/></g>""";
    private const string SerialsIcon = """<rect fill="none" height="24" width="24"/><path d="M9.5,6.5v3h-3v-3H9.5 M11,5H5v6h6V5L11,5z M9.5,14.5v3h-3v-3H9.5 M11,13H5v6h6V13L11,13z M17.5,6.5v3h-3v-3H17.5 M19,5h-6v6 h6V5L19,5z M13,13h1.5v1.5H13V13z M14.5,14.5H16V16h-1.5V14.5z M16,13h1.5v1.5H16V13z M13,16h1.5v1.5H13V16z M14.5,17.5H16V19h-1.5 V17.5z M16,16h1.5v1.5H16V16z M17.5,14.5H19V16h-1.5V14.5z M17.5,17.5H19V19h-1.5V17.5z M21,7L21,7c-0.55,0-1-0.45-1-1V4h-2 c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h3c0.55,0,1,0.45,1,1v3C22,6.55,21.55,7,21,7z M22,21v-3c0-0.55-0.45-1-1-1h0 c-0.55,0-1,0.45-1,1v2h-2c-0.55,0-1,0.45-1,1v0c0,0.55,0.45,1,1,1h3C21.55,22,22,21.55,22,21z M3,22h3c0.55,0,1-0.45,1-1v0 c0-0.55-0.45-1-1-1H4v-2c0-0.55-0.45-1-1-1h0c-0.55,0-1,0.45-1,1v3C2,21.55,2.45,22,3,22z M2,3v3c0,0.55,0.45,1,1,1h0 c0.55,0,1-0.45,1-1V4h2c0.55,0,1-0.45,1-1v0c0-0.55-0.45-1-1-1H3C2.45,2,2,2.45,2,3z"/>""";

    [Inject] private IDesignedDocumentsClient Designs { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private IHeldDocumentClient Held { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = default!;

    /// <summary>
    /// Query values pick the start mode; when both are present, `corregir` wins because its branch
    /// returns first.
    /// </summary>
    [SupplyParameterFromQuery(Name = "espera")]
    public Guid? HeldFromQuery { get; set; }

    [SupplyParameterFromQuery(Name = "corregir")]
    public Guid? CorrectFromQuery { get; set; }

    /// <summary>Falta el vendedor solo cuando la sucursal exige elegirlo.</summary>
    private bool SellerMissing => _sellers is { Mode: SellerModeKind.Required } && !_m.SellerId.HasValue;

    /// <summary>
    /// A failed warehouse load only sets `_error`, and the lists stay empty, so with no default
    /// origin `From` becomes null.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            _warehouses = await Stores.GetWarehousesAsync();
            _mine = await Stores.GetMyWarehousesAsync();
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
        // The origin is the first default warehouse among the user's own, otherwise the first
        // active one, otherwise null.
        _m.From = (_mine.FirstOrDefault(w => w.IsDefault) ?? _mine.FirstOrDefault(w => w.IsActive))?.Id;

        // The correction branch always returns before the draft is created, so a correction is
        // never kept as a held draft.
        if (CorrectFromQuery is { } correctId)
        {
            try
            {
                _correcting = await Inventory.GetTransferAsync(correctId);
                // A transfer that is no longer rejected shows an error and leaves `_correcting`
                // null, which makes `SendAsync` use the normal send route.
                if (_correcting.Status != TransferState.Rejected)
                {
                    _error = "El traslado " + _correcting.Number + " ya no está rechazado.";
                    _correcting = null;
                    return;
                }
                // Lines are merged by product: a rejected transfer with lines of 2 units "A,B" and
                // 3 units "C,D,E" becomes one line of 5 units with serials "A\nB\nC\nD\nE", and
                // `TracksSerials` is set when any merged line carried serials.
                _m = new TransferSheetModel
                {
                    From = _correcting.FromWarehouseId,
                    To = _correcting.ToWarehouseId,
                    Notes = _correcting.Notes,
                    Lines = _correcting.Lines.GroupBy(l => l.ProductId).Select(g => new TransferSheetLine
                    {
                        ProductId = g.Key,
                        Code = g.First().Code,
                        Name = g.First().Name,
                        Quantity = g.Sum(l => l.Quantity),
                        Serials = g.Any(l => l.Serials != null) ? string.Join('\n', g.SelectMany(l => l.Serials?.Split(',') ?? Array.Empty<string>())) : null,
                        TracksSerials = g.Any(l => l.Serials != null)
                    }).ToList()
                };
            }
            catch (ApiException ex)
            {
                _error = ex.Message;
            }
            return;
        }

        if (HeldFromQuery is { } heldId)
        {
            try
            {
                var held = await Held.GetHeldDocumentAsync(heldId);
                // The held payload replaces the entire model, including the default origin picked
                // above; a null payload reads as "{}", which gives an empty model, and a JSON null
                // keeps the current one.
                _m = JsonSerializer.Deserialize<TransferSheetModel>(held.Payload ?? "{}", Json) ?? _m;
                _heldId = held.Id;
            }
            catch (ApiException ex)
            {
                _error = ex.Message;
            }
        }

        // The draft gets the `Snapshot` method as a delegate, and when it raises `Created`, the
        // new id is stored in `_heldId`.
        _draft = new SheetDraft(Held, HeldDocumentKind.Transfer, Snapshot);
        _draft.Created += id => _heldId = id;
        // When resuming, the draft starts with the existing held id and the current payload; for a
        // new form the id is null.
        _draft.Start(_heldId, Snapshot()?.Payload);
    }

    /// <summary>
    /// Blazor calls this after `OnInitializedAsync` on first render, so sellers load for the origin
    /// chosen there, and again on each parameter change.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadSellersAsync();
    }

    /// <summary>
    /// Returns null while the form has no lines; otherwise it returns a title with origin and
    /// destination names (or "sin origen"/"sin destino"), the line count, a zero amount and the
    /// JSON of the model.
    /// </summary>
    private SheetDraft.Snapshot? Snapshot()
    {
        if (_m.Lines.Count == 0) return null;
        return new SheetDraft.Snapshot(
            "Traslado · " + (WarehouseName(_m.From) ?? "sin origen") + " → " + (WarehouseName(_m.To) ?? "sin destino"),
            $"{_m.Lines.Count} productos",
            0m,
            _m.Lines.Count,
            JsonSerializer.Serialize(_m, Json));
    }

    /// <summary>
    /// Null for a null id or an id missing from `_warehouses`, and callers substitute their own
    /// text.
    /// </summary>
    private string? WarehouseName(Guid? id) => _warehouses.FirstOrDefault(w => w.Id == id)?.Name;

    /// <summary>
    /// Expects `_correcting`, `From` and `To` to be set; the null-forgiving operators throw
    /// otherwise. Serial lists are sent only for lines that track serials.
    /// </summary>
    private async Task ResendAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            var resent = await Inventory!.ResendTransferAsync(_correcting!.Id, new TransferRequest(_m.From!.Value, _m.To!.Value, _m.Notes, _m.Lines.Select(l => new TransferLineInput(l.ProductId, l.Quantity, !l.TracksSerials ? null : l.SerialList())).ToList(), _m.SellerId));
            Snackbar.Add($"Traslado {resent.Number} corregido y reenviado a {resent.To}.", Severity.Success);
            await DocumentPreview.TransferAsync(Dialogs!, Designs!, resent);
            // Navigation happens only after the preview dialog call completes; on an API error the
            // user stays on the form with `_error` shown.
            Nav!.NavigateTo(ListUrl);
            return;
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Cambiar el origen se lleva el destino si era la misma bodega: un traslado a sí misma no existe. Y con él la lista de vendedores, que son los de la sucursal de esa bodega.</summary>
    private async Task FromChanged(Guid? id)
    {
        _m.From = id;
        // Clearing a destination equal to the new origin keeps origin and destination distinct.
        // Serial lines reset to zero quantity, so `SendAsync` blocks until serials are chosen
        // again from the new origin.
        if (_m.To == id) _m.To = null;
        // Las series se eligen de la bodega de origen: al cambiarla, las líneas con series se vacían.
        foreach (var l in _m.Lines.Where(l => l.TracksSerials)) { l.Serials = null; l.Quantity = 0; }
        await LoadSellersAsync();
    }

    /// <summary>
    /// A null product is ignored. Adding a product already on the form reopens the serial picker
    /// for serial products and adds one unit to any other product.
    /// </summary>
    private async Task AddLineAsync(PosProductDto? p)
    {
        if (p is null) return;
        var existing = _m.Lines.FirstOrDefault(l => l.ProductId == p.Id);
        if (existing is not null)
        {
            if (existing.TracksSerials) await SerialsAsync(existing);
            else existing.Quantity += 1;
            return;
        }
        // Serial products start at zero units because their quantity comes only from the picker.
        var line = new TransferSheetLine { ProductId = p.Id, Code = p.Code, Name = p.Name, TracksSerials = p.TracksSerials, Quantity = p.TracksSerials ? 0 : 1 };
        _m.Lines.Add(line);
        if (line.TracksSerials)
        {
            await SerialsAsync(line);
            // If the picker is cancelled or returns no serials, the new line stays at zero and is
            // removed, so a serial product is never left on the form empty.
            if (line.Quantity <= 0) _m.Lines.Remove(line);
        }
        StateHasChanged();
    }

    /// <summary>
    /// The picker receives the origin warehouse name and the current serials as its starting
    /// selection; the backdrop can't close it.
    /// </summary>
    private async Task SerialsAsync(TransferSheetLine line)
    {
        var dialog = await Dialogs!.ShowAsync<SerialPickDialog>("Series o IMEI", new DialogParameters<SerialPickDialog>
        {
            { x => x.ProductName, line.Name },
            { x => x.ProductId, line.ProductId },
            { x => x.Warehouse, _warehouses.FirstOrDefault(w => w.Id == _m.From)?.Name },
            { x => x.Initial, line.SerialList() },
            { x => x.ChosenTitle, "Viajan en el traslado" }
        }, new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true, BackdropClick = false });
        var result = await dialog.Result;
        // Only a confirmed result with a string list changes the line. Quantity becomes the number
        // of chosen serials, stored one per line, and a cancel leaves the line as it was.
        if (result is { Canceled: false } && result.Data is List<string> chosen)
        {
            line.Quantity = chosen.Count;
            line.Serials = string.Join('\n', chosen);
        }
        StateHasChanged();
    }

    public void Dispose() => _draft?.Dispose();

    /// <summary>
    /// Checks run in a fixed order (positive quantities, a non-blank concept, then the required
    /// seller), and the first failure sets `_error` and stops.
    /// </summary>
    private async Task SendAsync()
    {
        if (_m.Lines.Any(l => l.Quantity <= 0)) { _error = "Todas las cantidades deben ser mayores que cero."; return; }
        // El concepto es obligatorio: se avisa aquí antes de enviar nada.
        if (string.IsNullOrWhiteSpace(_m.Notes)) { _error = "Escriba el concepto del traslado: por qué se envía la mercancía."; return; }
        // El vendedor que despacha lo elige quien está con la hoja delante.
        if (SellerMissing) { _error = "Elija el vendedor que envía el traslado."; return; }
        // Una corrección no es un traslado nuevo: va a su propia ruta de reenvío.
        if (_correcting is not null) { await ResendAsync(); return; }
        _busy = true;
        _error = null;
        // The draft is paused while the request runs, discarded after a successful send and
        // resumed after an API error, so a failed send keeps the work held.
        if (_draft is not null) await _draft.PauseAsync();
        try
        {
            var transfer = await Inventory!.SendTransferAsync(new TransferRequest(_m.From!.Value, _m.To!.Value, _m.Notes, _m.Lines.Select(l => new TransferLineInput(l.ProductId, l.Quantity, !l.TracksSerials ? null : l.SerialList())).ToList(), _m.SellerId));
            if (_draft is not null) await _draft.DiscardAsync();
            Snackbar.Add($"Traslado {transfer.Number} enviado. Queda en tránsito hasta que el destino lo reciba.", Severity.Success);
            await DocumentPreview.TransferAsync(Dialogs!, Designs!, transfer);
            Nav!.NavigateTo(ListUrl);
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
            _draft?.Resume();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>El documento del traslado: recorrido, concepto, estado y una fila por línea con el total de unidades.</summary>
    public static ExportRequest Document(TransferDto t)
    {
        // Header lines list origin, destination and concept; a blank concept prints "—".
        List<string> info = ["Desde: " + t.From, "Hacia: " + t.To];
        info.Add("Concepto: " + (string.IsNullOrWhiteSpace(t.Notes) ? "—" : t.Notes));
        info.Add($"Enviado: {DocumentSheets.Day(t.SentUtc)} por {t.SentBy}{(t.SentSeller is { } sentSeller ? " · despacha " + sentSeller : "")}");
        // Status priority: cancelled wins even if a receive date exists, then received, then
        // rejected, and anything else reads as in transit.
        info.Add(t.Status == TransferState.Cancelled
            ? "Estado: anulado"
            : t.ReceivedUtc is { } received
                ? $"Recibido: {DocumentSheets.Day(received)} por {t.ReceivedBy}{(t.ReceivedSeller is { } receivedSeller ? " · recibe " + receivedSeller : "")}"
                : t.Status == TransferState.Rejected
                    ? "Rechazado por " + t.RejectedBy + ": " + t.RejectReason
                    : "Estado: en tránsito");
        // The return reason is added only when one is present.
        if (t.ReturnReason is { } reason) info.Add("Motivo de la devolución: " + reason);
        // Each row prefers the serials over the lot; the totals row sums all quantities, so lines
        // of 2 and 3 units give a total of 5.
        return DocumentSheets.Lines(
            "Traslado " + t.Number,
            info,
            [
                new ExportColumn("Código", ExportColumnKind.Text),
                new ExportColumn("Producto", ExportColumnKind.Text),
                new ExportColumn("Cantidad", ExportColumnKind.Number),
                new ExportColumn("Lote o series", ExportColumnKind.Text)
            ],
            t.Lines.Select<TransferLineDto, IReadOnlyList<string>>(l => [l.Code, l.Name, DocumentSheets.Qty(l.Quantity), l.Serials ?? l.Lot]).ToList(),
            ["", "Total", DocumentSheets.Qty(t.Lines.Sum(l => l.Quantity)), ""],
            null);
    }

    /// <summary>
    /// This shape is what gets serialized into held payloads, so renaming a property breaks how
    /// older held drafts are read back.
    /// </summary>
    public sealed class TransferSheetModel
    {
        public Guid? From { get; set; }
        public Guid? To { get; set; }
        public string? Notes { get; set; }
        // Quién envía el traslado: el vendedor que saca la mercancía.
        public Guid? SellerId { get; set; }
        public List<TransferSheetLine> Lines { get; set; } = [];
    }

    // El vendedor que despacha es de la sucursal del origen: al cambiar de origen se vuelve a consultar.
    private async Task LoadSellersAsync()
    {
        // With no origin the seller list is cleared. A failed query also leaves it null, which
        // makes `SellerMissing` false, so no seller is required. A chosen seller is dropped unless
        // the loaded list contains it, and that includes the case where the list is null.
        if (_m.From is not { } from) { _sellers = null; return; }
        // Si no se pueden consultar, el traslado sigue sin lista de vendedores.
        try { _sellers = await Inventory!.GetTransferSellersAsync(from); } catch (ApiException) { _sellers = null; }
        // Si la sucursal no tiene ese vendedor, se suelta.
        if (_m.SellerId is { } chosen && _sellers?.Sellers.Any(s => s.Id == chosen) != true) _m.SellerId = null;
    }

    // Una línea como la pantalla la pone en pantalla: un producto, la cantidad y, si lleva series, cuáles serán.
    public sealed class TransferSheetLine
    {
        public Guid ProductId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// The default of 1 is overridden for serial products, which start at 0 in `AddLineAsync`.
        /// </summary>
        public decimal Quantity { get; set; } = 1;
        public bool TracksSerials { get; set; }
        /// <summary>
        /// Stored as text with one serial per line; `SerialList` also accepts commas and
        /// semicolons.
        /// </summary>
        public string? Serials { get; set; }
        /// <summary>
        /// Splits on newline, comma or semicolon, trims each entry and drops empty ones, so "A\nB,
        /// C;;" gives [A, B, C] and null gives an empty list.
        /// </summary>
        public List<string> SerialList() => (Serials ?? "").Split(['\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }
}
