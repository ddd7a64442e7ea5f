/*
 * Blazor page for a purchase order sent to a supplier: it creates a new order or opens a saved
 * one, with supplier and warehouse pickers, a product grid and buttons that change a saved order's
 * status. OnInitializedAsync fills the shared SheetModel _m from the server order (Id route), from
 * a held draft ("espera" query), or leaves it empty, then starts a SheetDraft that reads _m
 * through Snapshot. On first render a new sheet also takes in the ReorderBasket items. Each input
 * in BuildRenderTree writes straight into _m and its SheetLine objects, and SheetLine.Use keeps
 * quantity and cost consistent when the purchase unit changes. SaveAsync pauses the draft, posts
 * _m, discards the draft, opens the print preview and returns to the list.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// Orden de compra: un borrador formal que se emite a un proveedor y
/// no descuenta stock. No se cuenta, se imprime. Reusa la misma parrilla y el
/// mismo autocompletado de productos que la recepción de mercancía; sólo
/// cambia el endpoint de guardado.
/// </summary>
[RequirePermission("purchases.orders")]
[Route("/inventario/ordenes/nueva")]
[Route("/inventario/ordenes/{Id:guid}")]
public class PurchaseOrderSheet : ComponentBase, IDisposable
{
    /// <summary>
    /// Route id of a saved order; when set, the sheet loads that order and the held-draft machinery
    /// stays idle, because Snapshot returns null whenever _order is set.
    /// </summary>
    [Parameter] public Guid? Id { get; set; }

    /// <summary>
    /// Id of a held document from the "espera" query string; it is read only when Id is null, so
    /// the route id wins if both are present.
    /// </summary>
    [SupplyParameterFromQuery(Name = "espera")] public Guid? HeldFromQuery { get; set; }

    /// <summary>
    /// Items queued elsewhere for reordering; OnAfterRender copies them into a new sheet once and
    /// then empties the basket.
    /// </summary>
    [Inject] ReorderBasket Basket { get; set; } = default!;
    [Inject] IDesignedDocumentsClient Designs { get; set; } = default!;

    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] ISnackbar Snackbar { get; set; } = default!;
    [Inject] ClientSession Session { get; set; } = default!;
    [Inject] IDialogService Dialogs { get; set; } = default!;
    [Inject] IHeldDocumentClient Held { get; set; } = default!;
    [Inject] IStoreClient Stores { get; set; } = default!;
    [Inject] IInventoryAdvancedClient Inventory { get; set; } = default!;
    /// <summary>
    /// The whole editable state: every input writes here, Snapshot serializes it as the draft
    /// payload, and SaveAsync maps it to the request. It is replaced wholesale when a held draft is
    /// loaded.
    /// </summary>
    SheetModel _m = new();
    /// <summary>
    /// Warehouses from the store client; the default one seeds _m.WarehouseId, and only active ones
    /// are offered in the select.
    /// </summary>
    IReadOnlyList<WarehouseDto> _warehouses = [];
    /// <summary>
    /// Non-null only when editing a saved order; it switches titles, hides hold/discard, enables
    /// status buttons and makes Snapshot return null.
    /// </summary>
    PurchaseOrderDto? _order;
    /// <summary>
    /// Selected supplier object shown by the autocomplete; _m keeps only its id and name, so after
    /// a reload this is looked up again from the server.
    /// </summary>
    SupplierDto? _supplier;
    /// <summary>
    /// Id of the held document backing this sheet, from the query or from the draft's Created
    /// event; the Discard button is rendered only while it is set.
    /// </summary>
    Guid? _heldId;
    SheetDraft _draft = default!;
    /// <summary>
    /// Assigned by the component reference capture in BuildRenderTree, so it is null until the
    /// first render has completed.
    /// </summary>
    SheetDraftGuard _guard = default!;
    /// <summary>
    /// Raw text typed in the supplier box, kept because CoerceText is off; Snapshot uses it as a
    /// fallback title and NewSupplierAsync passes it to the dialog.
    /// </summary>
    string? _supplierText;
    /// <summary>
    /// Message of the last ApiException, shown by ErrorNotice; cleared at the start of each save or
    /// status change.
    /// </summary>
    string? _error;
    /// <summary>
    /// True while a save or status change is running; it disables the action buttons so a second
    /// click cannot start a parallel request.
    /// </summary>
    bool _busy;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive names; the same options serialize in Snapshot
    /// and deserialize a held payload, so both sides agree.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// SVG markup strings handed to buttons and form sections as their StartIcon or Icon.
    /// </summary>
    const string BackIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 11H7.83l4.88-4.88c.39-.39.39-1.03 0-1.42-.39-.39-1.02-.39-1.41 0l-6.59 6.59c-.39.39-.39 1.02 0 1.41l6.59 6.59c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L7.83 13H19c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";
    const string HoldIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M12,2C6.48,2,2,6.48,2,12s4.48,10,10,10s10-4.48,10-10S17.52,2,12,2z M10,16L10,16c-0.55,0-1-0.45-1-1V9 c0-0.55,0.45-1,1-1l0,0c0.55,0,1,0.45,1,1v6C11,15.55,10.55,16,10,16z M14,16L14,16c-0.55,0-1-0.45-1-1V9c0-0.55,0.45-1,1-1l0,0 c0.55,0,1,0.45,1,1v6C15,15.55,14.55,16,14,16z\"/></g></g>";
    const string DeleteIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2H8c-1.1 0-2 .9-2 2v10zM18 4h-2.5l-.71-.71c-.18-.18-.44-.29-.7-.29H9.91c-.26 0-.52.11-.7.29L8.5 4H6c-.55 0-1 .45-1 1s.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";
    const string SaveIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9 16.17L5.53 12.7c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41l4.18 4.18c.39.39 1.02.39 1.41 0L20.29 7.71c.39-.39.39-1.02 0-1.41-.39-.39-1.02-.39-1.41 0L9 16.17z\"/>";
    const string SupplierIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19.5 8H17V6c0-1.1-.9-2-2-2H3c-1.1 0-2 .9-2 2v9c0 1.1.9 2 2 2 0 1.66 1.34 3 3 3s3-1.34 3-3h6c0 1.66 1.34 3 3 3s3-1.34 3-3h1c.55 0 1-.45 1-1v-3.33c0-.43-.14-.85-.4-1.2L20.3 8.4c-.19-.25-.49-.4-.8-.4zM6 18c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm13.5-8.5l1.96 2.5H17V9.5h2.5zM18 18c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1z\"/>";
    const string NewSupplierIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm-9-2V8c0-.55-.45-1-1-1s-1 .45-1 1v2H2c-.55 0-1 .45-1 1s.45 1 1 1h2v2c0 .55.45 1 1 1s1-.45 1-1v-2h2c.55 0 1-.45 1-1s-.45-1-1-1H6zm9 4c-2.67 0-8 1.34-8 4v1c0 .55.45 1 1 1h14c.55 0 1-.45 1-1v-1c0-2.66-5.33-4-8-4z\"/>";
    const string ProductsIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,2H4C3,2,2,2.9,2,4v3.01C2,7.73,2.43,8.35,3,8.7V20c0,1.1,1.1,2,2,2h14c0.9,0,2-0.9,2-2V8.7c0.57-0.35,1-0.97,1-1.69V4 C22,2.9,21,2,20,2z M14,14h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,13.55,14.55,14,14,14z M20,7H4V4 h16V7z\"/></g>";
    const string VariantsIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 2H4c-1.1 0-2 .9-2 2v16c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zM8 20H5c-.55 0-1-.45-1-1v-3h4v4zm0-6H4v-4h4v4zm0-6H4V5c0-.55.45-1 1-1h3v4zm6 12h-4v-4h4v4zm0-6h-4v-4h4v4zm0-6h-4V4h4v4zm5 12h-3v-4h4v3c0 .55-.45 1-1 1zm1-6h-4v-4h4v4zm0-6h-4V4h3c.55 0 1 .45 1 1v3z\"/>";
    const string NotesIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 11H4c-.55 0-1 .45-1 1s.45 1 1 1h16c.55 0 1-.45 1-1s-.45-1-1-1zM4 18h10c.55 0 1-.45 1-1s-.45-1-1-1H4c-.55 0-1 .45-1 1s.45 1 1 1zM20 6H4c-.55 0-1 .45-1 1v.01c0 .55.45 1 1 1h16c.55 0 1-.45 1-1V7c0-.55-.45-1-1-1z\"/>";

    /// <summary>
    /// Loads data in a fixed order: warehouses first so a default exists, then either the saved
    /// order or the held draft, then the supplier object, and finally the draft autosaver, which
    /// must exist before the first render because Dispose and the guard use it.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Done before the branches so a new sheet still gets the default warehouse; a saved
            // order or held draft overwrites it afterwards.
            _warehouses = await Stores.GetMyWarehousesAsync();
            // If no warehouse is marked IsDefault this stays null and the save button remains
            // disabled until one is chosen.
            _m.WarehouseId = _warehouses.FirstOrDefault(w => w.IsDefault)?.Id;
            // A route id takes priority; the held-draft branch runs only for a new sheet.
            if (Id is { } id)
            {
                _order = await Inventory.GetPurchaseOrderAsync(id);
                _m.SupplierId = _order.SupplierId;
                _m.SupplierName = _order.Supplier;
                _m.WarehouseId = _order.WarehouseId;
                // The date picker works with DateTime, so the order's DateOnly becomes midnight of
                // that day; SaveAsync converts it back with DateOnly.FromDateTime.
                _m.ExpectedOn = _order.ExpectedOn?.ToDateTime(TimeOnly.MinValue);
                _m.Notes = _order.Notes;
                // Server lines are converted into the purchase unit used on screen: 20 pieces at
                // 1.5 each with Factor 10 become quantity 2 at 15. Presentations stays empty here,
                // so the presentation selector is not shown for loaded lines.
                _m.Lines = _order.Lines.Select(l => new SheetLine
                {
                    ProductId = l.ProductId,
                    Code = l.Code,
                    Name = l.Name,
                    Quantity = l.Quantity / l.Factor,
                    UnitCost = l.UnitCost * l.Factor,
                    PresentationId = l.PresentationId,
                    PresentationName = l.Presentation,
                    Factor = l.Factor
                }).ToList();
            }
            else if (HeldFromQuery is { } heldId)
            {
                // Loads the held document whose id came from the query; its payload is the JSON
                // written by Snapshot.
                var doc = await Held.GetHeldDocumentAsync(heldId);
                // A null payload becomes "{}" and a JSON null becomes a new model, so _m is never
                // null; missing properties keep the SheetModel defaults, including an empty Lines
                // list.
                _m = JsonSerializer.Deserialize<SheetModel>(doc.Payload ?? "{}", Json) ?? new();
                // Recording the id lets SheetDraft keep writing to the same held document and
                // makes the Discard button appear.
                _heldId = doc.Id;
            }

            // Runs after either branch, because both a saved order and a held draft can carry a
            // supplier id while _supplier is still null.
            if (_m.SupplierId is { } sid)
            {
                // Searches by the stored name and then matches by id; if no returned supplier has
                // that id, _supplier stays null while _m.SupplierId keeps its value.
                var list = await Inventory.GetSuppliersAsync(_m.SupplierName);
                _supplier = list.FirstOrDefault(s => s.Id == sid);
            }
        }
        catch (ApiException ex)
        {
            // Any API failure during loading is only shown; the code below still runs, so the
            // draft is started even if the order failed to load.
            _error = ex.Message;
        }

        // Una orden emitida ya está en el servidor; sólo el borrador se trae.
        _draft = new SheetDraft(Held, HeldDocumentKind.PurchaseOrder, Snapshot);
        // When the draft service creates a held document for a new sheet, its id is stored so
        // later renders show Discard.
        _draft.Created += id => _heldId = id;
        // Passes the held id (null for a fresh sheet) and the current payload, which is null for a
        // saved order or an empty sheet.
        _draft.Start(_heldId, Snapshot()?.Payload);
    }

    /// <summary>
    /// Returns null for a saved order or a sheet without lines, so neither is held as a draft.
    /// Otherwise the title uses the chosen supplier name, then the typed text, then "sin
    /// proveedor": with no supplier and "  ABC " typed it reads "Orden · ABC". The total is the sum
    /// of quantity times unit cost, the same figure the side panel shows.
    /// </summary>
    SheetDraft.Snapshot? Snapshot() => _order is not null || _m.Lines.Count == 0 ? null :
        new SheetDraft.Snapshot("Orden · " + (string.IsNullOrWhiteSpace(_m.SupplierName ?? _supplierText?.Trim()) ? "sin proveedor" : _m.SupplierName ?? _supplierText?.Trim()),
            $"{_m.Lines.Count} productos", _m.Lines.Sum(l => l.Quantity * l.UnitCost), _m.Lines.Count,
            JsonSerializer.Serialize(_m, Json));

    /// <summary>
    /// The null-conditional covers the case where the component is disposed before
    /// OnInitializedAsync reached the draft creation.
    /// </summary>
    public void Dispose() => _draft?.Dispose();

    /// <summary>
    /// The basket is consumed after the first render rather than during initialization; the
    /// explicit StateHasChanged is needed because changes made here are not rendered on their own.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        // Only the first render of an unsaved sheet takes basket items; a saved order never does.
        // A held draft still has Id null, so its lines get the basket items appended.
        if (!firstRender || Id is not null || Basket.Items.Count == 0) return;
        // Basket items become plain lines with Factor 1 and no presentations; they are appended
        // without merging with an existing line for the same product.
        _m.Lines.AddRange(Basket.Items.Select(i => new SheetLine
        {
            ProductId = i.Id, Code = i.Code, Name = i.Name, Quantity = i.Quantity, UnitCost = i.UnitCost
        }));
        // Clearing right away means returning to this page later does not add the same items
        // twice.
        Basket.Items.Clear();
        StateHasChanged();
    }

    /// <summary>
    /// A blank search is sent as null instead of an empty string, and inactive suppliers are
    /// filtered out on the client.
    /// </summary>
    async Task<IEnumerable<SupplierDto>> SearchSuppliersAsync(string? text, CancellationToken ct) =>
        (await Inventory.GetSuppliersAsync(string.IsNullOrWhiteSpace(text) ? null : text, ct)).Where(s => s.IsActive);

    /// <summary>
    /// Clearing the autocomplete passes null, which clears both the id and the name in the model
    /// and so disables saving.
    /// </summary>
    void SupplierChanged(SupplierDto? s)
    {
        _supplier = s;
        _m.SupplierId = s?.Id;
        _m.SupplierName = s?.Name;
    }

    /// <summary>
    /// Opens the supplier dialog prefilled with whatever was typed; only a non-cancelled result
    /// carrying a SupplierDto selects the new supplier.
    /// </summary>
    async Task NewSupplierAsync()
    {
        var dialog = await Dialogs.ShowAsync<SupplierDialog>("Nuevo proveedor",
            new DialogParameters<SupplierDialog> { { x => x.InitialText, _supplierText } },
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
        var result = await dialog.Result;
        if (result is { Canceled: false } && result.Data is SupplierDto created) SupplierChanged(created);
    }


    /// <summary>
    /// Handles a product chosen in the picker; a null selection is ignored.
    /// </summary>
    void AddLine(PosProductDto? p)
    {
        if (p is null) return;
        // A product already on the sheet is not added twice; its quantity grows by 1 in the line's
        // current unit, so a line in boxes of 12 gains one box, that is 12 units.
        var existing = _m.Lines.FirstOrDefault(l => l.ProductId == p.Id);
        if (existing is not null)
        {
            existing.Quantity += 1;
            return;
        }
        // Name and code stay those of the product; serial-tracked products get no presentations,
        // so they are always ordered in the base unit.
        var line = new SheetLine
        {
            ProductId = p.Id,
            Code = p.Code,
            Name = p.Name,
            Unit = p.Unit,
            // Sin serial, la presentación de empaque es opcional y la cantidad vuelve a piezas.
            Presentations = p.TracksSerials ? [] : PurchaseSheetPresentation.From(p.Presentations)
        };
        // Switches to the first presentation flagged for purchasing, or to the base unit when
        // there is none; Use converts the default quantity and zero cost.
        line.Use(line.Presentations.FirstOrDefault(x => x.Purchase));
        // Set after Use, so the line starts at exactly one purchase unit: with factor 12, Use
        // would leave 0.0833, which this overwrites with 1.
        line.Quantity = 1;
        _m.Lines.Add(line);
    }

    /// <summary>
    /// Tira de variantes desde la orden.
    /// </summary>
    Task AddVariantsAsync(PosProductDto template) => EditVariantsAsync(template.Id, template.Name, template.Unit);

    /// <summary>
    /// Opens the variant quantity dialog for a template product, seeded with the current quantity
    /// of each variant already in that group, summed per product. Returning lines are reinserted so
    /// every variant of a template stays contiguous, which the grouped table rendering relies on.
    /// </summary>
    async Task EditVariantsAsync(Guid templateId, string name, string unit)
    {
        // The dictionary is keyed by product id and built from lines whose GroupId is the
        // template, so it is empty the first time variants are added.
        var chosen = await VariantQuantitiesDialog.ShowAsync(Dialogs, templateId, name, unit,
            _m.Lines.Where(l => l.GroupId == templateId).GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity)), null, true);
        // A null result means the dialog was dismissed; the sheet is left unchanged.
        if (chosen is null) return;

        // Variants that the dialog knows about but that were not chosen are removed; lines for
        // other products are not touched.
        var keep = chosen.Chosen.Select(c => c.ProductId).ToHashSet();
        _m.Lines.RemoveAll(l => chosen.AllVariants.Contains(l.ProductId) && !keep.Contains(l.ProductId));
        // Each chosen variant either becomes a new line or has its existing line taken out, so it
        // can be put back at the end of its group.
        foreach (var cell in chosen.Chosen)
        {
            // The lookup is by product id across the whole sheet, so a line for that variant added
            // directly via AddLine is also pulled into the group.
            var line = _m.Lines.FirstOrDefault(l => l.ProductId == cell.ProductId);
            if (line is null)
            {
                // The name joins the non-blank option values: template "Camisa" with values "Azul"
                // and "" gives "Camisa Azul". The cost starts from the dialog's cost or 0.
                line = new SheetLine { ProductId = cell.ProductId, Code = cell.Code, Unit = unit, UnitCost = chosen.UnitCost ?? 0, Name = name + " " + string.Join(" / ", new[] { cell.Value1, cell.Value2 }.Where(v => !string.IsNullOrWhiteSpace(v))) };
            }
            else _m.Lines.RemoveAll(l => l.ProductId == cell.ProductId);
            line.GroupId = templateId;
            line.GroupName = name;
            // Variant lines are always kept in the base unit: Use(null) scales quantity and cost
            // back to Factor 1 before the dialog quantity is applied.
            line.Use(null);
            // The quantity from the dialog replaces whatever Use computed, in base units.
            line.Quantity = chosen.Quantities[cell.ProductId];
            // A cost given in the dialog applies to every chosen variant; without one, existing
            // lines keep their converted cost.
            if (chosen.UnitCost is { } u) line.UnitCost = u;
            // Finds the end of the group after earlier iterations may have inserted members; with
            // no member left, -1 sends the line to the end of the list.
            var group = _m.Lines.FindLastIndex(l => l.GroupId == templateId);
            _m.Lines.Insert(group < 0 ? _m.Lines.Count : group + 1, line);
        }
    }

    /// <summary>
    /// Saves and leaves. The draft is paused before the request, so it does not write while the
    /// order is being stored, and resumed only if the API rejects the save.
    /// </summary>
    async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        await _draft.PauseAsync();
        try
        {
            // A null order id creates a new order and a set one updates it. The non-null
            // assertions rely on the save button being disabled without a supplier or a warehouse.
            // Quantities and costs are sent in the line's purchase unit together with its
            // presentation id.
            var saved = await Inventory.SavePurchaseOrderAsync(_order?.Id, new SavePurchaseOrderRequest(
                _m.SupplierId!.Value, _m.WarehouseId!.Value, _m.ExpectedOn is { } d ? DateOnly.FromDateTime(d) : null, _m.Notes,
                _m.Lines.Select(l => new PurchaseOrderLineInput(l.ProductId, l.Quantity, l.UnitCost, l.PresentationId)).ToList()));
            // Once the order exists on the server, the held copy is removed so it does not show up
            // again as a pending draft.
            await _draft.DiscardAsync();
            Snackbar.Add($"Orden {saved.Number} guardada. Márquela como enviada cuando la pase al proveedor.", Severity.Success);
            // Se imprime al guardar: queda en papel sin una vuelta más.
            await DocumentPreview.PurchaseOrderAsync(Dialogs, Designs, saved);
            // Navigation happens only after the preview dialog returns.
            Nav.NavigateTo("inventario/ordenes");
        }
        catch (ApiException ex)
        {
            // The message is shown and the draft resumes, so the user's edits stay held while they
            // retry.
            _error = ex.Message;
            _draft.Resume();
        }
        finally { _busy = false; }
    }

    /// <summary>Los cambios de estado que admite la orden en el que está.</summary>
    static (PurchaseOrderState Status, string Text)[] StatusChanges(PurchaseOrderState? status) => status switch
    {
        PurchaseOrderState.Draft => [(PurchaseOrderState.Sent, "Marcar enviada"), (PurchaseOrderState.Cancelled, "Anular")],
        PurchaseOrderState.Sent => [(PurchaseOrderState.Cancelled, "Anular")],
        PurchaseOrderState.PartiallyReceived => [(PurchaseOrderState.Received, "Cerrar con lo recibido")],
        _ => [],
    };

    /// <summary>
    /// Changes the state of the loaded order and returns to the list. Only cancellation asks for
    /// confirmation; a dismissed dialog returns null, and != true treats that the same as "Volver".
    /// </summary>
    async Task SetStatusAsync(PurchaseOrderState status)
    {
        // The _order! assertions hold because StatusChanges yields buttons only when _order has a
        // status, so this is never reached for a new sheet.
        if (status == PurchaseOrderState.Cancelled && await Dialogs.ConfirmAsync("Anular la orden",
                $"La orden {_order!.Number} queda anulada y deja de esperarse.", "Anular", cancelText: "Volver", tone: ConfirmTone.Danger) != true)
            return;
        _busy = true;
        _error = null;
        try
        {
            // The server returns the updated order; only its number is used, for the message.
            var order = await Inventory.SetPurchaseOrderStatusAsync(_order!.Id, status);
            // Any target other than Sent or Cancelled can only be Received here, so the default
            // text describes closing with what was received.
            Snackbar.Add($"Orden {order.Number} " + (status switch
            {
                PurchaseOrderState.Sent => "marcada como enviada.",
                PurchaseOrderState.Cancelled => "anulada.",
                _ => "cerrada con lo recibido.",
            }), Severity.Success);
            Nav.NavigateTo("inventario/ordenes");
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Builds the page by hand; sequence numbers are fixed per source position so the diff can
    /// match nodes between renders, and numbers reused inside loops are normal because each
    /// iteration emits the same structure.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Sets the page title through BrandHead.
        b.OpenComponent<BrandHead>(0);
        b.AddComponentParameter(1, "Title", "Orden de compra");
        b.CloseComponent();

        // The header gets NumberKind only for a new order and Number only for a saved one, so
        // exactly one of the two is non-null.
        b.OpenComponent<PageHeader>(3);
        b.AddComponentParameter(4, "Title", _order is not null ? "Orden de compra" : "Nueva orden de compra");
        b.AddComponentParameter(5, "Subtitle", "Se guarda como borrador; márquela como enviada cuando la pase al proveedor.");
        b.AddComponentParameter(6, "Permission", "purchases.orders");
        b.AddComponentParameter(7, "NumberKind", _order is not null ? null : (NumberedDocument?)NumberedDocument.PurchaseOrder);
        b.AddComponentParameter(8, "Number", _order?.Number);
        // Header actions: back link, hold and discard for an unsaved sheet, one button per allowed
        // status change, and save.
        b.AddAttribute(9, "ChildContent", (RenderFragment)(h =>
        {
            h.OpenComponent<MudButton>(10);
            h.AddComponentParameter(11, "Variant", Variant.Text);
            h.AddComponentParameter(12, "StartIcon", BackIcon);
            h.AddComponentParameter(13, "Href", "inventario/ordenes");
            h.AddAttribute(14, "ChildContent", (RenderFragment)(c => c.AddMarkupContent(15, "Órdenes")));
            h.CloseComponent();

            // Hold and discard apply only to unsaved sheets; a saved order has no held draft,
            // because Snapshot returns null for it.
            if (_order is null)
            {
                h.OpenComponent<MudButton>(16);
                h.AddComponentParameter(17, "Variant", Variant.Outlined);
                h.AddComponentParameter(18, "Color", Color.Primary);
                h.AddComponentParameter(19, "StartIcon", HoldIcon);
                h.AddComponentParameter(20, "Disabled", _busy || _m.Lines.Count == 0);
                // It only navigates back to the list; it is disabled while busy or without lines,
                // the same condition under which Snapshot has nothing to hold.
                h.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("inventario/ordenes")));
                h.AddAttribute(22, "ChildContent", (RenderFragment)(c => c.AddContent(23, "Guardar en espera")));
                h.CloseComponent();

                // _heldId is set by the query or by the draft's Created event, so this button
                // appears only once a held document exists.
                if (_heldId is not null)
                {
                    h.OpenComponent<MudButton>(24);
                    h.AddComponentParameter(25, "Variant", Variant.Text);
                    h.AddComponentParameter(26, "Color", Color.Error);
                    h.AddComponentParameter(27, "StartIcon", DeleteIcon);
                    h.AddComponentParameter(28, "Disabled", _busy);
                    // _guard is available here because the button exists only after a render in
                    // which the reference capture already ran.
                    h.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _guard.DiscardAsync("inventario/ordenes")));
                    h.AddAttribute(30, "ChildContent", (RenderFragment)(c => c.AddContent(31, "Descartar")));
                    h.CloseComponent();
                }
            }

            // A saved order's state: sent to the supplier, cancelled while nothing has arrived, or
            // closed with what did.
            foreach (var (status, text) in StatusChanges(_order?.Status))
            {
                // One outlined button per entry from StatusChanges; cancellation is shown in the
                // error color. A new order has a null status and gets none.
                h.OpenComponent<MudButton>(41);
                h.AddComponentParameter(42, "Variant", Variant.Outlined);
                h.AddComponentParameter(43, "Color", status == PurchaseOrderState.Cancelled ? Color.Error : Color.Primary);
                h.AddComponentParameter(44, "Disabled", _busy);
                // The loop variable is captured per iteration, so each button changes to its own
                // state.
                h.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetStatusAsync(status)));
                h.AddAttribute(46, "ChildContent", (RenderFragment)(c => c.AddContent(47, text)));
                h.CloseComponent();
            }

            // The save button is always present, including for saved orders, where it updates the
            // existing order.
            h.OpenComponent<MudButton>(32);
            h.AddComponentParameter(33, "Variant", Variant.Filled);
            h.AddComponentParameter(34, "Color", Color.Primary);
            h.AddComponentParameter(35, "Class", "nx-save-key");
            h.AddComponentParameter(36, "StartIcon", SaveIcon);
            h.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            // These conditions match the non-null assertions in SaveAsync: lines, supplier and
            // warehouse must all be set.
            h.AddComponentParameter(38, "Disabled", _busy || _m.Lines.Count == 0 || _m.SupplierId is null || _m.WarehouseId is null);
            h.AddAttribute(39, "ChildContent", (RenderFragment)(c => c.AddContent(40, "Guardar borrador")));
            h.CloseComponent();
        }));
        b.CloseComponent();

        // The draft guard is rendered before the permission check, so it exists even when the form
        // below is not shown.
        b.OpenComponent<SheetDraftGuard>(42);
        b.AddComponentParameter(43, "Draft", _draft);
        b.AddComponentParameter(44, "Where", "Órdenes de compra");
        // Stores the guard instance for the Discard button.
        b.AddComponentReferenceCapture(45, value => _guard = (SheetDraftGuard)value);
        b.CloseComponent();

        // Without the permission, only the header and the guard are rendered; the error notice and
        // the form are skipped.
        if (!Session.Has("purchases.orders")) return;

        // Shows _error under a save title even when the error came from loading or a status
        // change.
        b.OpenComponent<ErrorNotice>(46);
        b.AddComponentParameter(47, "Message", _error);
        b.AddComponentParameter(48, "Title", "No se pudo guardar");
        b.CloseComponent();

        // Main column holding the supplier card, the products card and the notes, followed by a
        // side panel with the total.
        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "nx-purchase nx-sheet");
        b.OpenElement(52, "div");
        b.AddAttribute(53, "class", "nx-purchase-main");

        b.OpenComponent<MudPaper>(54);
        b.AddComponentParameter(55, "Elevation", 0);
        b.AddComponentParameter(56, "Class", "nx-card pa-4");
        b.AddAttribute(57, "ChildContent", (RenderFragment)(p =>
        {
            p.OpenComponent<FormSection>(58);
            p.AddComponentParameter(59, "Title", "Proveedor y entrega");
            p.AddComponentParameter(60, "Icon", SupplierIcon);
            p.AddAttribute(61, "ChildContent", (RenderFragment)(s =>
            {
                s.OpenComponent<MudGrid>(62);
                s.AddComponentParameter(63, "Spacing", 2);
                s.AddAttribute(64, "ChildContent", (RenderFragment)(g =>
                {
                    g.OpenComponent<MudItem>(65);
                    g.AddComponentParameter(66, "xs", 12);
                    g.AddComponentParameter(67, "lg", 6);
                    g.AddAttribute(68, "ChildContent", (RenderFragment)(i =>
                    {
                        i.OpenElement(69, "div");
                        i.AddAttribute(70, "class", "d-flex gap-2 align-start");
                        // Supplier search box; Value is _supplier, while the model keeps only its
                        // id and name through SupplierChanged.
                        i.OpenComponent<MudAutocomplete<SupplierDto>>(71);
                        i.AddComponentParameter(72, "Variant", Variant.Outlined);
                        i.AddComponentParameter(73, "Margin", Margin.Dense);
                        i.AddComponentParameter(74, "Value", _supplier);
                        // Choosing, clearing or creating a supplier all go through
                        // SupplierChanged.
                        i.AddComponentParameter(75, "ValueChanged", EventCallback.Factory.Create<SupplierDto>(this, SupplierChanged));
                        // Called 250 ms after typing stops, per DebounceInterval, with a
                        // cancellation token for superseded searches.
                        i.AddComponentParameter(76, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<SupplierDto>>>(SearchSuppliersAsync));
                        i.AddComponentParameter(77, "ToStringFunc", new Func<SupplierDto?, string>(x => x?.Name ?? ""));
                        i.AddComponentParameter(78, "Label", "Proveedor");
                        i.AddComponentParameter(79, "Clearable", true);
                        i.AddComponentParameter(80, "DebounceInterval", 250);
                        // With CoerceText off, typed text that matches no supplier stays in the
                        // box and is kept in _supplierText.
                        i.AddComponentParameter(81, "CoerceText", false);
                        // Keeps the raw text for the draft title and the new-supplier dialog.
                        i.AddComponentParameter(82, "TextChanged", EventCallback.Factory.Create<string>(this, t => _supplierText = t));
                        i.AddComponentParameter(83, "Class", "flex-grow-1");
                        i.CloseComponent();
                        i.OpenComponent<MudButton>(85);
                        i.AddComponentParameter(86, "Variant", Variant.Outlined);
                        i.AddComponentParameter(87, "Color", Color.Primary);
                        i.AddComponentParameter(88, "StartIcon", NewSupplierIcon);
                        i.AddComponentParameter(89, "Class", "nx-field-btn");
                        i.AddComponentParameter(90, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NewSupplierAsync));
                        i.AddAttribute(91, "ChildContent", (RenderFragment)(c => c.AddContent(92, "Nuevo")));
                        i.CloseComponent();
                        i.CloseElement();
                    }));
                    g.CloseComponent();

                    g.OpenComponent<MudItem>(94);
                    g.AddComponentParameter(95, "xs", 12);
                    g.AddComponentParameter(96, "sm", 6);
                    g.AddComponentParameter(97, "lg", 3);
                    g.AddAttribute(98, "ChildContent", (RenderFragment)(i =>
                    {
                        // Receiving warehouse; a null value disables saving.
                        i.OpenComponent<MudSelect<Guid?>>(99);
                        i.AddComponentParameter(100, "Variant", Variant.Outlined);
                        i.AddComponentParameter(101, "Margin", Margin.Dense);
                        i.AddComponentParameter(102, "Label", "Bodega que recibe");
                        i.AddComponentParameter(103, "Value", _m.WarehouseId);
                        // Writes the choice straight into the model, so the next Snapshot picks it
                        // up.
                        i.AddComponentParameter(104, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, v => _m.WarehouseId = v));
                        i.AddAttribute(105, "ChildContent", (RenderFragment)(o =>
                        {
                            // Only active warehouses are listed, each shown with its branch name.
                            foreach (var w in _warehouses.Where(x => x.IsActive))
                            {
                                o.OpenComponent<MudSelectItem<Guid?>>(106);
                                o.AddComponentParameter(107, "Value", (Guid?)w.Id);
                                o.AddAttribute(108, "ChildContent", (RenderFragment)(c =>
                                {
                                    c.AddContent(109, w.Name);
                                    c.AddMarkupContent(110, " · ");
                                    c.AddContent(111, w.BranchName);
                                }));
                                o.CloseComponent();
                            }
                        }));
                        i.CloseComponent();
                    }));
                    g.CloseComponent();

                    g.OpenComponent<MudItem>(113);
                    g.AddComponentParameter(114, "xs", 12);
                    g.AddComponentParameter(115, "sm", 6);
                    g.AddComponentParameter(116, "lg", 3);
                    g.AddAttribute(117, "ChildContent", (RenderFragment)(i =>
                    {
                        // Approximate arrival date; clearing it sends a null ExpectedOn on save.
                        i.OpenComponent<MudDatePicker>(118);
                        i.AddComponentParameter(119, "Variant", Variant.Outlined);
                        i.AddComponentParameter(120, "Margin", Margin.Dense);
                        i.AddComponentParameter(121, "Label", "Llega aprox.");
                        i.AddComponentParameter(122, "DateFormat", "dd/MM/yyyy");
                        i.AddComponentParameter(123, "Clearable", true);
                        // Dates more than 30 days before today cannot be picked; later dates are
                        // not limited.
                        i.AddComponentParameter(124, "MinDate", (DateTime?)DateTime.Today.AddDays(-30));
                        i.AddComponentParameter(125, "Date", _m.ExpectedOn);
                        i.AddComponentParameter(126, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _m.ExpectedOn = v));
                        i.CloseComponent();
                    }));
                    g.CloseComponent();
                }));
                s.CloseComponent();
            }));
            p.CloseComponent();
        }));
        b.CloseComponent();

        b.OpenComponent<MudPaper>(128);
        b.AddComponentParameter(129, "Elevation", 0);
        b.AddComponentParameter(130, "Class", "nx-card pa-4 mt-3");
        b.AddAttribute(131, "ChildContent", (RenderFragment)(p =>
        {
            p.OpenComponent<FormSection>(132);
            p.AddComponentParameter(133, "Title", "Productos");
            p.AddComponentParameter(134, "Icon", ProductsIcon);
            // The hint counts lines, not units, and states that costs exclude tax.
            p.AddComponentParameter(135, "Hint", $"{_m.Lines.Count} líneas · costos sin IVA");
            p.AddAttribute(136, "ChildContent", (RenderFragment)(s =>
            {
                // Product search that feeds AddLine; variant templates go to AddVariantsAsync
                // instead.
                s.OpenComponent<ProductPicker>(137);
                s.AddComponentParameter(138, "Label", "Agregar producto (escanee o busque)");
                s.AddComponentParameter(139, "OnSelected", EventCallback.Factory.Create<PosProductDto>(this, AddLine));
                s.AddComponentParameter(140, "OnVariantTemplate", EventCallback.Factory.Create<PosProductDto>(this, AddVariantsAsync));
                s.AddComponentParameter(141, "ClearAfterSelect", true);
                s.AddComponentParameter(142, "AllowCreate", true);
                s.CloseComponent();

                s.OpenElement(144, "div");
                s.AddAttribute(145, "class", "nx-purchase-table");
                s.OpenElement(146, "table");
                s.AddAttribute(147, "style", "min-width:560px");
                s.AddMarkupContent(148, "<thead><tr><th>Producto</th><th class=\"num\" style=\"width:120px\">Cantidad</th><th class=\"num\" style=\"width:150px\">Costo unitario</th><th class=\"num\">Total</th><th></th></tr></thead>");
                s.OpenElement(149, "tbody");
                // Index-based loop because a group header is emitted only when a line starts a run
                // of its group, which requires looking at the previous line.
                for (var j = 0; j < _m.Lines.Count; j++)
                {
                    var l = _m.Lines[j];
                    // A header row is drawn when the group differs from the previous line's group;
                    // this relies on EditVariantsAsync keeping group members contiguous.
                    if (l.GroupId is { } group && (j == 0 || _m.Lines[j - 1].GroupId != group))
                    {
                        // Members are counted across the whole list, so the header totals stay
                        // correct even if a group were split.
                        var members = _m.Lines.Where(x => x.GroupId == group).ToList();
                        s.OpenElement(150, "tr");
                        s.AddAttribute(151, "class", "nx-variant-group");
                        s.OpenElement(152, "td");
                        s.AddAttribute(153, "colspan", "5");
                        s.AddContent(154, l.GroupName);
                        s.AddMarkupContent(155, " · ");
                        // The group total is in base units: quantity times Factor, which is 1 for
                        // variant lines after Use(null).
                        s.AddContent(156, PosState.Qty(members.Sum(x => x.Quantity * x.Factor)));
                        s.AddContent(157, " ");
                        // The unit shown is that of the first line of the group.
                        s.AddContent(158, l.Unit);
                        s.AddContent(159, " en ");
                        s.AddContent(160, members.Count);
                        s.AddMarkupContent(161, " variantes\r\n");
                        s.OpenElement(162, "span");
                        s.AddAttribute(163, "class", "actions");
                        s.OpenComponent<MudButton>(164);
                        s.AddComponentParameter(165, "Size", Size.Small);
                        s.AddComponentParameter(166, "Variant", Variant.Outlined);
                        s.AddComponentParameter(167, "Color", Color.Primary);
                        s.AddComponentParameter(168, "StartIcon", VariantsIcon);
                        // Reopens the variant dialog for this group, using the group name or,
                        // failing that, the line name.
                        s.AddComponentParameter(169, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditVariantsAsync(group, l.GroupName ?? l.Name, l.Unit)));
                        s.AddAttribute(170, "ChildContent", (RenderFragment)(c => c.AddContent(171, "Cantidades por variante")));
                        s.CloseComponent();
                        s.CloseElement();
                        s.CloseElement();
                        s.CloseElement();
                    }

                    s.OpenElement(172, "tr");
                    // Grouped lines get a class for indentation; ungrouped ones get an empty
                    // class.
                    s.AddAttribute(173, "class", l.GroupId is null ? "" : "nx-in-group");
                    s.OpenElement(174, "td");
                    s.OpenElement(175, "div");
                    s.AddAttribute(176, "class", "name");
                    s.AddContent(177, l.Name);
                    s.CloseElement();
                    s.OpenElement(178, "div");
                    s.AddAttribute(179, "class", "nx-text-muted small");
                    s.AddContent(180, l.Code);
                    s.CloseElement();
                    // The conversion line appears only when a presentation is in use: quantity 2
                    // of a box of 10 reads "Caja x 10 = 20 unidades".
                    if (l.Factor != 1)
                    {
                        s.OpenElement(181, "div");
                        s.AddAttribute(182, "class", "small");
                        s.AddAttribute(183, "style", "color:var(--mud-palette-primary)");
                        s.AddContent(184, l.PresentationName);
                        s.AddContent(185, " x ");
                        s.AddContent(186, PosState.Qty(l.Factor));
                        s.AddContent(187, " = ");
                        s.AddContent(188, PosState.Qty(l.Quantity * l.Factor));
                        s.AddContent(189, " unidades");
                        s.CloseElement();
                    }
                    s.CloseElement();

                    s.OpenElement(191, "td");
                    // Quantity in the line's current purchase unit.
                    s.OpenComponent<MudNumericField<decimal>>(192);
                    s.AddComponentParameter(193, "Margin", Margin.Dense);
                    s.AddComponentParameter(194, "HideSpinButtons", true);
                    s.AddComponentParameter(195, "Variant", Variant.Outlined);
                    // Negative quantities are blocked by Min; zero is accepted.
                    s.AddComponentParameter(196, "Min", 0m);
                    // Up to four decimals, the same precision Use rounds to, so a converted
                    // quantity such as 0.0833 is shown in full.
                    s.AddComponentParameter(275, "Format", "0.####");
                    s.AddComponentParameter(197, "Immediate", true);
                    s.AddComponentParameter(198, "DebounceInterval", 300d);
                    s.AddComponentParameter(199, "Value", l.Quantity);
                    // With Immediate and a 300 ms debounce, the model updates while typing; l is
                    // declared inside the loop, so each handler edits its own line.
                    s.AddComponentParameter(200, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => l.Quantity = v));
                    s.CloseComponent();
                    // The presentation selector is shown only for lines that have presentations,
                    // that is non-serial products added through AddLine or lines restored from a
                    // held draft.
                    if (l.Presentations.Count > 0)
                    {
                        s.OpenComponent<MudSelect<Guid?>>(201);
                        s.AddComponentParameter(202, "Value", l.PresentationId);
                        // Choosing the base unit gives a null id, no presentation matches it, and
                        // Use(null) returns the line to Factor 1.
                        s.AddComponentParameter(203, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, id => l.Use(l.Presentations.FirstOrDefault(x => x.Id == id))));
                        s.AddComponentParameter(204, "Margin", Margin.Dense);
                        s.AddComponentParameter(205, "Variant", Variant.Text);
                        s.AddComponentParameter(206, "Dense", true);
                        s.AddComponentParameter(207, "Class", "mt-1");
                        s.AddComponentParameter(208, "aria-label", "Presentación");
                        s.AddAttribute(209, "ChildContent", (RenderFragment)(o =>
                        {
                            // First item, with a null value, is the product's base unit.
                            o.OpenComponent<MudSelectItem<Guid?>>(210);
                            o.AddComponentParameter(211, "Value", null);
                            o.AddAttribute(212, "ChildContent", (RenderFragment)(c => c.AddContent(213, l.Unit)));
                            o.CloseComponent();
                            foreach (var pp in l.Presentations)
                            {
                                o.OpenComponent<MudSelectItem<Guid?>>(214);
                                o.AddComponentParameter(215, "Value", (Guid?)pp.Id);
                                o.AddAttribute(216, "ChildContent", (RenderFragment)(c =>
                                {
                                    c.AddContent(217, pp.Name);
                                    c.AddContent(218, " x ");
                                    c.AddContent(219, PosState.Qty(pp.Factor));
                                }));
                                o.CloseComponent();
                            }
                        }));
                        s.CloseComponent();
                    }
                    s.CloseElement();

                    s.OpenElement(221, "td");
                    // Unit cost in the same purchase unit as the quantity, formatted with the
                    // country's amount format.
                    s.OpenComponent<MudNumericField<decimal>>(222);
                    s.AddComponentParameter(223, "Class", "nx-amount");
                    s.AddComponentParameter(224, "Margin", Margin.Dense);
                    s.AddComponentParameter(225, "HideSpinButtons", true);
                    s.AddComponentParameter(226, "Variant", Variant.Outlined);
                    s.AddComponentParameter(227, "Min", 0m);
                    s.AddComponentParameter(228, "Format", CountryFormat.AmountFormat);
                    s.AddComponentParameter(229, "Immediate", true);
                    s.AddComponentParameter(230, "DebounceInterval", 300d);
                    s.AddComponentParameter(231, "Value", l.UnitCost);
                    s.AddComponentParameter(232, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => l.UnitCost = v));
                    s.CloseComponent();
                    s.CloseElement();

                    s.OpenElement(234, "td");
                    s.AddAttribute(235, "class", "num nx-money");
                    // Line total in money format; it does not change when the unit changes,
                    // because Use scales quantity and cost inversely.
                    s.AddContent(236, PosState.Money(l.Quantity * l.UnitCost));
                    s.CloseElement();

                    s.OpenElement(238, "td");
                    s.AddAttribute(239, "class", "actions");
                    s.OpenComponent<MudIconButton>(240);
                    s.AddComponentParameter(241, "Icon", DeleteIcon);
                    s.AddComponentParameter(242, "Size", Size.Small);
                    // Removes this line by reference; for a variant group member this may leave
                    // the header with fewer members or none.
                    s.AddComponentParameter(243, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _m.Lines.Remove(l)));
                    s.AddComponentParameter(244, "aria-label", "Quitar");
                    s.CloseComponent();
                    s.CloseElement();
                    s.CloseElement();
                }
                // Placeholder row for an empty sheet, spanning the five columns.
                if (_m.Lines.Count == 0)
                {
                    s.AddMarkupContent(245, "<tr><td colspan=\"5\" class=\"nx-text-muted pa-4\">Agregue los productos que va a pedir.</td></tr>");
                }
                s.CloseElement();
                s.CloseElement();
                s.CloseElement();
            }));
            p.CloseComponent();

            p.OpenComponent<FormSection>(247);
            p.AddComponentParameter(248, "Title", "Observaciones");
            p.AddComponentParameter(249, "Icon", NotesIcon);
            p.AddAttribute(250, "ChildContent", (RenderFragment)(s =>
            {
                // Notes for the supplier, limited to 500 characters by MaxLength.
                s.OpenComponent<MudTextField<string>>(251);
                s.AddComponentParameter(252, "Margin", Margin.Dense);
                s.AddComponentParameter(253, "Label", "Condiciones para el proveedor");
                s.AddComponentParameter(254, "Lines", 2);
                s.AddComponentParameter(255, "MaxLength", 500);
                s.AddComponentParameter(256, "Variant", Variant.Outlined);
                s.AddComponentParameter(257, "Value", _m.Notes);
                s.AddComponentParameter(258, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _m.Notes = v));
                s.CloseComponent();
            }));
            p.CloseComponent();
        }));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(260, "aside");
        b.AddAttribute(261, "class", "nx-purchase-side");
        // Side panel with the order total.
        b.OpenComponent<MudPaper>(262);
        b.AddComponentParameter(263, "Elevation", 0);
        b.AddComponentParameter(264, "Class", "nx-card pa-4");
        b.AddAttribute(265, "ChildContent", (RenderFragment)(p =>
        {
            p.OpenElement(266, "div");
            p.AddAttribute(267, "class", "nx-payable");
            p.AddAttribute(268, "style", "margin-top:0");
            p.AddMarkupContent(269, "<span>Total de la orden</span>");
            p.OpenElement(270, "strong");
            p.AddAttribute(271, "class", "nx-money");
            // Same sum as the Snapshot total: quantity times unit cost over all lines, without
            // tax.
            p.AddContent(272, PosState.Money(_m.Lines.Sum(l => l.Quantity * l.UnitCost)));
            p.CloseElement();
            p.AddMarkupContent(274, "<small class=\"nx-text-muted\">Sin IVA. Los impuestos y descuentos se liquidan al recibir la compra.</small>");
            p.CloseElement();
        }));
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Serializable state of the sheet; it is also the held draft's JSON payload, so renaming a
    /// property changes what older held drafts restore.
    /// </summary>
    public sealed class SheetModel
    {
        public Guid? SupplierId { get; set; }
        public string? SupplierName { get; set; }
        public Guid? WarehouseId { get; set; }
        /// <summary>
        /// DateTime rather than DateOnly because the date picker binds to DateTime; only the date
        /// part is used on save.
        /// </summary>
        public DateTime? ExpectedOn { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Order of lines matters: variant groups must stay contiguous for the table's group
        /// headers.
        /// </summary>
        public List<SheetLine> Lines { get; set; } = [];
    }

    /// <summary>
    /// One product line. Quantity and UnitCost are both in the unit given by Factor; the product of
    /// the two is the line total.
    /// </summary>
    public sealed class SheetLine
    {
        public Guid ProductId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Defaults to 1 so a line created without a quantity counts once; AddLine and
        /// EditVariantsAsync set it explicitly anyway.
        /// </summary>
        public decimal Quantity { get; set; } = 1;
        public decimal UnitCost { get; set; }
        /// <summary>
        /// Base unit label, defaulting to "UND" when the product does not provide one.
        /// </summary>
        public string Unit { get; set; } = "UND";
        /// <summary>
        /// La cantidad y el costo están en la misma unidad de compra, que es
        /// donde se entrega y se lee la factura.
        /// </summary>
        public decimal Factor { get; set; } = 1;
        /// <summary>
        /// Purchase presentations the user can switch between; empty for serial-tracked products
        /// and for lines loaded from a saved order.
        /// </summary>
        public List<PurchaseSheetPresentation> Presentations { get; set; } = [];
        /// <summary>
        /// Template product id that groups variant lines; null for ordinary lines.
        /// </summary>
        public Guid? GroupId { get; set; }
        public string? GroupName { get; set; }
        /// <summary>
        /// Id of the presentation in use, sent to the server on save; null when the line is in the
        /// base unit.
        /// </summary>
        public Guid? PresentationId { get; set; }
        public string? PresentationName { get; set; }

        /// <summary>
        /// Cambia la unidad de compra conservando el total y el costo de la línea:
        /// un bulto de 10 a 20 piezas vale cantidad 0,5 y costo el doble. El
        /// nombre y el código son los del producto, no de la presentación.
        /// </summary>
        public void Use(PurchaseSheetPresentation? p)
        {
            // A null presentation means the base unit with factor 1.
            var factor = p?.Factor ?? 1m;
            // A zero or negative factor is ignored, leaving the line unchanged, which also
            // prevents dividing by zero below.
            if (factor <= 0) return;
            // Ratio of the new unit to the old one: moving from single pieces (1) to a box of 12
            // gives 12.
            var ratio = factor / Factor;
            // Quantity is divided and cost multiplied by the ratio, both rounded to four decimals:
            // quantity 1 with cost 2 moving to factor 3 gives 0.3333 and 6.
            Quantity = decimal.Round(Quantity / ratio, 4, MidpointRounding.AwayFromZero);
            UnitCost = decimal.Round(UnitCost * ratio, 4, MidpointRounding.AwayFromZero);
            // Updated last, since the ratio above needs the previous Factor.
            Factor = factor;
            PresentationId = p?.Id;
            PresentationName = p?.Name;
        }
    }
}
