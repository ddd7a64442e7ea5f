/*
 * Builds the form for returning goods from a purchase to its supplier, either chosen line by line
 * or as a whole annulment, and posts it once a supervisor approves. Initialization reads the query
 * string, loads the open registers and the chosen purchase with its returnable lines, and can
 * restore a held draft before a SheetDraft starts tracking the sheet through Snapshot. Quantities,
 * serials, reason, notes and settlement live in private fields that the computed totals,
 * CanRegister and the render methods all read on each render. RegisterAsync pauses the draft,
 * sends one CreatePurchaseReturnRequest, then discards the draft, shows the printable document and
 * returns to the list. The markup is built by hand with RenderTreeBuilder, split into small
 * methods, one per section or field.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Purchases;

/// <summary>
/// Devolución de una compra al proveedor. <b>La unidad es la devolución
/// parcial</b>: producto por producto.
///
/// <br/>La <b>anulación completa</b> es un modo del mismo documento que toma
/// las líneas enteras, con lo que queda de cada una.
/// </summary>
[RequirePermission("purchases.returns")]
[Route("/compras/devoluciones/nueva")]
public partial class PurchaseReturnSheet : ComponentBase, IDisposable
{
    /// <summary>
    /// Used both as the back link and as the navigation target after registering, holding or
    /// discarding.
    /// </summary>
    private const string ListUrl = "compras/devoluciones";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so a payload written by
    /// Snapshot reads back in ResumeAsync with the same options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    [Inject] private IDesignedDocumentsClient Designs { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private SupervisorPrompt Supervisor { get; set; } = null!;
    [Inject] private IHeldDocumentClient Held { get; set; } = null!;
    [Inject] private IStoreClient Stores { get; set; } = null!;
    [Inject] private IPurchaseReturnClient Returns { get; set; } = null!;

    [SupplyParameterFromQuery(Name = "compra")]
    public Guid? PurchaseFromQuery { get; set; }

    [SupplyParameterFromQuery(Name = "tipo")]
    public string? KindFromQuery { get; set; }

    [SupplyParameterFromQuery(Name = "espera")]
    public Guid? HeldFromQuery { get; set; }

    /// <summary>
    /// Id of the held document behind this sheet. It comes from ResumeAsync or from the draft's
    /// Created event, and the Discard button appears only while it is set.
    /// </summary>
    private Guid? _heldId;
    private SheetDraft _draft = null!;
    /// <summary>
    /// Filled by the component reference capture in BuildRenderTree, so it is only usable after the
    /// first render, which is when the Discard button calls it.
    /// </summary>
    private SheetDraftGuard _guard = null!;

    private ReturnKind _kind = ReturnKind.Return;
    /// <summary>
    /// The purchase picked in the autocomplete; _returnable is the per-line return view of the same
    /// purchase, loaded right after it.
    /// </summary>
    private PurchaseDto? _purchase;
    private ReturnablePurchaseDto? _returnable;
    private ReturnReason _reason = ReturnReason.Damaged;
    private ReturnSettlement _settlement = ReturnSettlement.Account;
    private string? _creditNote;
    private string? _notes;
    private List<RegisterAdminDto> _registers = [];
    private Guid? _registerId;
    private string? _reference;

    /// <summary>Cantidades a devolver, por línea.</summary>
    private readonly Dictionary<int, decimal> _quantities = [];

    /// <summary>Series que vuelven, por línea.</summary>
    private readonly Dictionary<int, List<string>> _serials = [];

    private string? _error;
    private bool _busy;

    /// <summary>
    /// The order of steps matters. Registers must be loaded before DefaultSettlement runs, the
    /// purchase must be loaded before its supplier and credit terms can decide the default, and the
    /// draft is created last so Start gets the resumed held id and a snapshot of the restored
    /// sheet.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Any other value of "tipo", or none, keeps the partial return mode.
        if (KindFromQuery == "anular")
            _kind = ReturnKind.Annulment;

        try
        {
            // Only registers with an open session can receive cash. A failed lookup leaves the
            // list empty, which makes Transfer the default instead of Cash.
            _registers = (await Stores.GetRegistersAsync()).Where(r => r.HasOpenSession).ToList();
        }
        catch (ApiException) { _registers = []; }
        // A register is preselected only when exactly one is open. With several, the user must
        // choose one before Cash is ready.
        _registerId = _registers.Count == 1 ? _registers[0].Id : null;

        try
        {
            // A failure here only shows the message; the sheet stays usable, with the purchase
            // picked by hand.
            if (PurchaseFromQuery is { } pid)
                await PurchaseChangedAsync(await Returns.GetPurchaseForReturnAsync(pid));
        }
        catch (ApiException ex) { _error = ex.Message; }

        _settlement = DefaultSettlement();

        // Resuming runs after the defaults so the saved kind, purchase and settlement override
        // them.
        if (HeldFromQuery is { } held)
            await ResumeAsync(held);

        _draft = new SheetDraft(Held, HeldDocumentKind.PurchaseReturn, Snapshot);
        _draft.Created += created => _heldId = created;
        // Snapshot returns null while no purchase is chosen, so the starting payload is null in
        // that case.
        _draft.Start(_heldId, Snapshot()?.Payload);
    }

    /// <summary>
    /// The null-conditional call covers a component disposed before initialization reached the
    /// point where the draft is created.
    /// </summary>
    public void Dispose() => _draft?.Dispose();

    /// <summary>
    /// Shape of the JSON payload kept with a held document. Lines are keyed by their LineNo, as in
    /// _quantities and _serials.
    /// </summary>
    private sealed record ReturnSheetState(
        ReturnKind Kind,
        Guid PurchaseId,
        ReturnReason Reason,
        string? CreditNote,
        string? Notes,
        ReturnSettlement Settlement,
        Guid? RegisterId,
        string? Reference,
        Dictionary<int, decimal> Quantities,
        Dictionary<int, List<string>> Serials);

    /// <summary>
    /// Gives the draft a title, a line count, an amount and the serialized state. There is nothing
    /// to hold until a purchase is chosen.
    /// </summary>
    private SheetDraft.Snapshot? Snapshot()
    {
        if (_purchase is null) return null;

        // The state gets its own copies of the quantity dictionary and of each serial list, not
        // the live collections of the sheet.
        var state = new ReturnSheetState(_kind, _purchase.Id, _reason, _creditNote, _notes,
            _settlement, _registerId, _reference,
            new Dictionary<int, decimal>(_quantities),
            _serials.ToDictionary(x => x.Key, x => x.Value.ToList()));

        // An annulment takes every line, so all of them count; a partial return counts only lines
        // with something to return. For example, 5 lines of which 2 have quantities give "5
        // productos" in annulment and "2 productos" otherwise.
        var lines = _kind == ReturnKind.Annulment
            ? _returnable?.Lines.Count ?? 0
            : _returnable?.Lines.Count(l => QuantityOf(l) > 0) ?? 0;

        return new SheetDraft.Snapshot(
            $"{PurchaseReturnTexts.Kind(_kind)} · {_purchase.Number} · {_purchase.SupplierName}",
            $"{lines} productos",
            _kind == ReturnKind.Annulment ? _returnable?.AnnulTotal ?? 0 : Total,
            lines,
            JsonSerializer.Serialize(state, Json));
    }

    /// <summary>
    /// Restores a held sheet from its JSON payload. A payload that deserializes to null leaves the
    /// sheet untouched.
    /// </summary>
    private async Task ResumeAsync(Guid id)
    {
        try
        {
            var held = await Held.GetHeldDocumentAsync(id);
            if (JsonSerializer.Deserialize<ReturnSheetState>(held.Payload ?? "{}", Json) is not { } state) return;

            _heldId = held.Id;
            _kind = state.Kind;
            // PurchaseChangedAsync clears quantities and serials and resets the settlement, so the
            // saved values are applied only after it returns; in the other order they would be
            // wiped.
            await PurchaseChangedAsync(await Returns.GetPurchaseForReturnAsync(state.PurchaseId));
            (_reason, _creditNote, _notes, _settlement, _registerId, _reference) =
                (state.Reason, state.CreditNote, state.Notes, state.Settlement, state.RegisterId, state.Reference);
            foreach (var (n, q) in state.Quantities) _quantities[n] = q;
            foreach (var (n, s) in state.Serials) _serials[n] = s;
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Switching mode drops every entered quantity and serial, so going to annulment and back
    /// starts the partial return from zero. The settlement default is recomputed.
    /// </summary>
    private void KindChanged(ReturnKind kind)
    {
        _kind = kind;
        _quantities.Clear();
        _serials.Clear();
        _settlement = DefaultSettlement();
    }

    /// <summary>
    /// Label shown in the autocomplete: number, supplier, business-time date and, when present, the
    /// invoice reference. A null purchase shows as empty text.
    /// </summary>
    private static string PurchaseLabel(PurchaseDto? p) =>
        p is null ? "" :
        $"{p.Number} · {p.SupplierName} · {BusinessTime.ToBusinessTime(p.OccurredUtc):dd/MM/yyyy}" +
        (string.IsNullOrWhiteSpace(p.InvoiceReference) ? "" : $" · Fact. {p.InvoiceReference}");

    /// <summary>No filtra por proveedor.</summary>
    private async Task<IEnumerable<PurchaseDto>> SearchPurchases(string? text, CancellationToken ct)
    {
        try
        {
            // The null is passed as the second argument and 20 caps the results, matching MaxItems
            // on the autocomplete. A failed search shows the error and yields no choices instead
            // of throwing into the component.
            return await Returns.SearchPurchasesAsync(text, null, 20, ct);
        }
        catch (ApiException ex) { _error = ex.Message; return Array.Empty<PurchaseDto>(); }
    }

    /// <summary>
    /// Every purchase change, including clearing it to null, wipes the previous returnable view and
    /// all line entries. With null the lines and settlement sections disappear because _returnable
    /// stays null.
    /// </summary>
    private async Task PurchaseChangedAsync(PurchaseDto? purchase)
    {
        _purchase = purchase;
        _returnable = null;
        _quantities.Clear();
        _serials.Clear();
        if (purchase is null) return;

        try
        {
            // If this call fails, _returnable stays null and the settlement keeps its earlier
            // value; only the error message is shown.
            _returnable = await Returns.GetReturnablePurchaseAsync(purchase.Id);
            _settlement = DefaultSettlement();
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Shown next to the Account option; zero while nothing is loaded.
    /// </summary>
    private decimal SupplierBalance => _returnable?.SupplierBalance ?? 0;

    /// <summary>La compra tiene proveedor: se le puede abonar a lo que se le debe.</summary>
    private bool HasSupplier => _returnable?.SupplierId is not null;

    /// <summary>
    /// Account is the default only for a purchase on credit that has a supplier. Otherwise cash
    /// to a register is the default when any register is open, and a transfer when none is.
    /// </summary>
    private ReturnSettlement DefaultSettlement()
    {
        // Example: a credit purchase from a known supplier defaults to Account; a cash purchase
        // with one open register defaults to Cash; the same cash purchase with no open register
        // defaults to Transfer.
        if (HasSupplier && _returnable is { OnCredit: true })
            return ReturnSettlement.Account;

        return _registers.Count > 0 ? ReturnSettlement.Cash : ReturnSettlement.Transfer;
    }

    /// <summary>
    /// Cuánto vuelve de esta línea. En la anulación no lo elige nadie: lo que quedó.
    /// </summary>
    private decimal QuantityOf(ReturnableLineDto l) =>
        _kind == ReturnKind.Annulment
            ? l.Purchased - l.Returned
            : l.TracksSerials ? SerialsOf(l).Count : _quantities.GetValueOrDefault(l.LineNo);

    /// <summary>
    /// Lines with no serials picked yet get an empty list, so callers never see null.
    /// </summary>
    private List<string> SerialsOf(ReturnableLineDto l) => _serials.GetValueOrDefault(l.LineNo) ?? [];

    /// <summary>
    /// Opens the serial picker preloaded with the serials already chosen for the line. Max is the
    /// available quantity cut to an integer, so an Available of 2.5 allows 2 serials.
    /// </summary>
    private async Task SerialsAsync(ReturnableLineDto l)
    {
        var result = await (await Dialogs.ShowAsync<SerialPickDialog>("Series o IMEI",
            new DialogParameters<SerialPickDialog>
            {
                { x => x.ProductName, l.Name },
                { x => x.Choices, l.Serials },
                { x => x.Initial, SerialsOf(l) },
                { x => x.Max, (int)l.Available },
                { x => x.ChosenTitle, "Se devuelven" },
            },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, BackdropClick = false })).Result;

        // A cancelled dialog, or one returning anything but a string list, leaves the earlier
        // choice as it was.
        if (result is { Canceled: false, Data: List<string> chosen })
            _serials[l.LineNo] = chosen;
    }

    /// <summary>Valor de lo que vuelve: las unidades y el costo son de esta compra, no del producto.</summary>
    private decimal LineValue(ReturnableLineDto l) =>
        Math.Round(QuantityOf(l) * (l.UnitBase + l.UnitTax + l.UnitAdditionalTaxes));

    /// <summary>
    /// The three sums use the unit values stored on the purchase lines, multiplied by QuantityOf,
    /// so they follow the current mode and entries.
    /// </summary>
    private decimal Base => _returnable?.Lines.Sum(l => QuantityOf(l) * l.UnitBase) ?? 0;
    private decimal Tax => _returnable?.Lines.Sum(l => QuantityOf(l) * l.UnitTax) ?? 0;
    /// <summary>Otros impuestos: de cada uno, lo que corresponde a la cantidad. No es IVA.</summary>
    private decimal Additional => _returnable?.Lines.Sum(l => QuantityOf(l) * l.UnitAdditionalTaxes) ?? 0;

    /// <summary>La retención no se reintegra.</summary>
    private decimal Retentions => _returnable is null ? 0 :
        Math.Round(Base * _returnable.BaseRetentionRate + Tax * _returnable.TaxRetentionRate);

    /// <summary>Lo que devuelve el proveedor: base, IVA y otros impuestos, menos retenciones.</summary>
    private decimal Total => Math.Round(Base + Tax + Additional - Retentions);

    /// <summary>
    /// Si la forma de compensación tiene lo que pide: la caja, la referencia
    /// o el proveedor.
    /// </summary>
    private bool SettlementReady =>
        _settlement switch
        {
            ReturnSettlement.Cash => _registerId is not null,
            ReturnSettlement.Transfer => !string.IsNullOrWhiteSpace(_reference),
            ReturnSettlement.Account => HasSupplier,
            _ => true,
        };

    /// <summary>
    /// Both modes need a ready settlement and, when the reason is Other, non-blank notes. An
    /// annulment also needs a loaded purchase that is not annulled and has no blocker; a partial
    /// return needs at least one line with a quantity above zero. Either branch is false while
    /// _returnable is null.
    /// </summary>
    private bool CanRegister => SettlementReady &&
        (_kind == ReturnKind.Annulment
            ? _returnable is { Annulled: false, AnnulBlocker: null }
              && (_reason != ReturnReason.Other || !string.IsNullOrWhiteSpace(_notes))
            : _returnable?.Lines.Any(l => QuantityOf(l) > 0) == true
              && (_reason != ReturnReason.Other || !string.IsNullOrWhiteSpace(_notes)));

    /// <summary>
    /// Registers the return. The check is repeated here because the button's Disabled state
    /// reflects the last render, not the current state.
    /// </summary>
    private async Task RegisterAsync()
    {
        if (!CanRegister) return;

        // A refused or cancelled supervisor check ends the call before anything changes; the
        // authorization id travels with the request.
        var (authorized, authorizationId) = await Supervisor.EnsureAsync(
            "purchases.returns", PurchaseReturnTexts.Kind(_kind));
        if (!authorized) return;

        _busy = true;
        _error = null;
        // The draft is paused before the request and resumed only when the request fails.
        await _draft.PauseAsync();

        try
        {
            // Only the field belonging to the chosen settlement is sent, so a register or
            // reference left over from another option never goes out.
            var paidAt = _settlement == ReturnSettlement.Cash ? _registerId : null;
            var transfer = _settlement == ReturnSettlement.Transfer ? _reference : null;
            // An annulment sends no lines. A partial return sends each line with a quantity above
            // zero, with its serials only when the line tracks them. The null-forgiving use of
            // _returnable holds because CanRegister was true.
            var lines = _kind == ReturnKind.Annulment
                ? []
                : _returnable!.Lines.Where(l => QuantityOf(l) > 0)
                    .Select(l => new PurchaseReturnLineInput(l.LineNo, QuantityOf(l),
                        l.TracksSerials ? SerialsOf(l) : null))
                    .ToList();

            var created = await Returns.CreatePurchaseReturnAsync(new CreatePurchaseReturnRequest(
                _returnable!.PurchaseId, _reason, _notes, _creditNote, _settlement, lines,
                paidAt, transfer, authorizationId, _kind));

            // Only after a successful create is the draft discarded and the document preview
            // shown; navigation waits for the preview call to finish.
            await _draft.DiscardAsync();
            await DocumentPreview.PurchaseReturnAsync(Dialogs, Designs, created);
            Nav.NavigateTo(ListUrl);
        }
        catch (ApiException ex) { _error = ex.Message; _draft.Resume(); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Sequence numbers are fixed literals per call site, so each element keeps the same identity
    /// between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Nueva devolución de compra");
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", PurchaseReturnTexts.Kind(_kind));
        builder.AddComponentParameter(4, "Permission", "purchases.returns");
        builder.AddComponentParameter(5, "NumberKind", NumberedDocument.PurchaseReturn);
        builder.AddComponentParameter(6, "ChildContent", new RenderFragment(HeaderActions));
        builder.CloseComponent();

        builder.OpenComponent<SheetDraftGuard>(7);
        builder.AddComponentParameter(8, "Draft", _draft);
        builder.AddComponentParameter(9, "Where", "Devoluciones a proveedores");
        // Keeps the guard instance so the Discard button can ask it to discard and leave.
        builder.AddComponentReferenceCapture(10, guard => _guard = (SheetDraftGuard)guard);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(11);
        builder.AddComponentParameter(12, "Elevation", 0);
        builder.AddComponentParameter(13, "Class", "nx-card pa-4 nx-sheet");
        builder.AddComponentParameter(14, "ChildContent", new RenderFragment(SheetContent));
        builder.CloseComponent();

        builder.OpenComponent<ErrorNotice>(15);
        builder.AddComponentParameter(16, "Message", _error);
        builder.AddComponentParameter(17, "Title", "No se pudo registrar");
        builder.CloseComponent();
    }

    /// <summary>
    /// Back link, hold, optional discard and register buttons, passed as the header's child
    /// content.
    /// </summary>
    private void HeaderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "Variant", Variant.Text);
        b.AddComponentParameter(2, "StartIcon", BackIcon);
        b.AddComponentParameter(3, "Href", ListUrl);
        b.AddComponentParameter(4, "ChildContent", Text("Devoluciones"));
        b.CloseComponent();

        b.OpenComponent<MudButton>(5);
        b.AddComponentParameter(6, "Variant", Variant.Outlined);
        b.AddComponentParameter(7, "Color", Color.Primary);
        b.AddComponentParameter(8, "StartIcon", HoldIcon);
        b.AddComponentParameter(9, "Disabled", _busy || _purchase is null);
        // Holding only navigates to the list. It is disabled until a purchase is chosen, the same
        // point at which Snapshot stops returning null.
        b.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo(ListUrl)));
        b.AddComponentParameter(11, "ChildContent", Text("Guardar en espera"));
        b.CloseComponent();

        // Discard is offered only once the sheet is tied to a held document.
        if (_heldId is not null)
        {
            b.OpenComponent<MudButton>(12);
            b.AddComponentParameter(13, "Variant", Variant.Text);
            b.AddComponentParameter(14, "Color", Color.Error);
            b.AddComponentParameter(15, "StartIcon", DiscardIcon);
            b.AddComponentParameter(16, "Disabled", _busy);
            b.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _guard.DiscardAsync(ListUrl)));
            b.AddComponentParameter(18, "ChildContent", Text("Descartar"));
            b.CloseComponent();
        }

        b.OpenComponent<MudButton>(19);
        b.AddComponentParameter(20, "Variant", Variant.Filled);
        b.AddComponentParameter(21, "Color", Color.Primary);
        b.AddComponentParameter(22, "StartIcon", SaveIcon);
        b.AddComponentParameter(23, "Class", "nx-save-key");
        // Disabled while a request runs or while CanRegister is false.
        b.AddComponentParameter(24, "Disabled", _busy || !CanRegister);
        b.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RegisterAsync));
        b.AddComponentParameter(26, "ChildContent", Text("Registrar"));
        b.CloseComponent();
    }

    /// <summary>
    /// Mode toggle and the data section always show; the lines and settlement sections need the
    /// returnable view of a loaded purchase.
    /// </summary>
    private void SheetContent(RenderTreeBuilder b)
    {
        b.OpenComponent<MudToggleGroup<ReturnKind>>(0);
        b.AddComponentParameter(1, "Value", _kind);
        b.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<ReturnKind>(this, KindChanged));
        b.AddComponentParameter(3, "Color", Color.Primary);
        b.AddComponentParameter(4, "Class", "mb-4");
        b.AddComponentParameter(5, "SelectionMode", SelectionMode.SingleSelection);
        b.AddComponentParameter(6, "ChildContent", new RenderFragment(items =>
        {
            KindItem(items, ReturnKind.Return, "Devolución parcial");
            KindItem(items, ReturnKind.Annulment, "Anulación completa");
        }));
        b.CloseComponent();

        b.OpenComponent<FormSection>(7);
        b.AddComponentParameter(8, "Title", "Datos de la devolución");
        b.AddComponentParameter(9, "Icon", DataIcon);
        b.AddComponentParameter(10, "ChildContent", new RenderFragment(DataFields));
        b.CloseComponent();

        if (_returnable is not null)
        {
            b.OpenComponent<FormSection>(11);
            // The warehouse part is appended only when the returnable view has one.
            b.AddComponentParameter(12, "Title",
                $"Productos de la compra {_returnable.Number} · {_returnable.SupplierName}{(_returnable.Warehouse is { } warehouse ? " · " + warehouse : "")}");
            b.AddComponentParameter(13, "Icon", LinesIcon);
            b.AddComponentParameter(14, "ChildContent", new RenderFragment(LinesContent));
            b.CloseComponent();
        }

        if (_returnable is not null)
        {
            b.OpenComponent<FormSection>(15);
            b.AddComponentParameter(16, "Title", "Cómo compensa el proveedor");
            b.AddComponentParameter(17, "Icon", SettlementIcon);
            b.AddComponentParameter(18, "ChildContent", new RenderFragment(SettlementContent));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// One option of the mode toggle; the toggle's ValueChanged routes the pick to KindChanged.
    /// </summary>
    private static void KindItem(RenderTreeBuilder b, ReturnKind kind, string text)
    {
        b.OpenComponent<MudToggleItem<ReturnKind>>(0);
        b.AddComponentParameter(1, "Value", kind);
        b.AddComponentParameter(2, "Text", text);
        b.CloseComponent();
    }

    /// <summary>
    /// xs 12 gives each field the full width on small screens. The purchase takes half from md up,
    /// reason and credit note a quarter each, and notes always the full row.
    /// </summary>
    private void DataFields(RenderTreeBuilder b)
    {
        b.OpenComponent<MudGrid>(0);
        b.AddComponentParameter(1, "Spacing", 2);
        b.AddComponentParameter(2, "ChildContent", new RenderFragment(grid =>
        {
            Item(grid, 12, null, 6, PurchaseField);
            Item(grid, 12, 6, 3, ReasonField);
            Item(grid, 12, 6, 3, CreditNoteField);
            Item(grid, 12, null, null, NotesField);
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// sm and md are set only when given, so a null leaves MudItem at its own default for that
    /// breakpoint.
    /// </summary>
    private static void Item(RenderTreeBuilder b, int xs, int? sm, int? md, RenderFragment content)
    {
        b.OpenComponent<MudItem>(0);
        b.AddComponentParameter(1, "xs", xs);
        if (sm is { } small) b.AddComponentParameter(2, "sm", small);
        if (md is { } medium) b.AddComponentParameter(3, "md", medium);
        b.AddComponentParameter(4, "ChildContent", content);
        b.CloseComponent();
    }

    private void PurchaseField(RenderTreeBuilder b)
    {
        b.OpenComponent<MudAutocomplete<PurchaseDto>>(0);
        b.AddComponentParameter(1, "Value", _purchase);
        // Choosing a purchase reloads its returnable lines. Because ResetValueOnEmptyText is set,
        // clearing the text sends null, which clears the sheet.
        b.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<PurchaseDto>(this, PurchaseChangedAsync));
        b.AddComponentParameter(3, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<PurchaseDto>>>(SearchPurchases));
        b.AddComponentParameter(4, "ToStringFunc", new Func<PurchaseDto, string>(PurchaseLabel));
        b.AddComponentParameter(5, "Label", "Compra");
        b.AddComponentParameter(6, "Required", true);
        b.AddComponentParameter(7, "RequiredError", "Obligatorio");
        b.AddComponentParameter(8, "Variant", Variant.Outlined);
        b.AddComponentParameter(9, "Margin", Margin.Dense);
        b.AddComponentParameter(10, "ResetValueOnEmptyText", true);
        b.AddComponentParameter(11, "MaxItems", (int?)20);
        b.AddComponentParameter(12, "DebounceInterval", 300);
        // Focus goes to the search box only when no purchase arrived in the query string.
        b.AddComponentParameter(13, "AutoFocus", PurchaseFromQuery is null);
        b.AddComponentParameter(14, "Placeholder", "Número, proveedor, factura o fecha");
        b.CloseComponent();
    }

    private void ReasonField(RenderTreeBuilder b)
    {
        b.OpenComponent<MudSelect<ReturnReason>>(0);
        b.AddComponentParameter(1, "Label", "Motivo");
        b.AddComponentParameter(2, "Required", true);
        b.AddComponentParameter(3, "Variant", Variant.Outlined);
        b.AddComponentParameter(4, "Margin", Margin.Dense);
        b.AddComponentParameter(5, "Value", _reason);
        b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<ReturnReason>(this, value => _reason = value));
        b.AddComponentParameter(7, "ChildContent", new RenderFragment(options =>
        {
            // The options come from PurchaseReturnTexts.Reasons, each labelled by
            // PurchaseReturnTexts.Reason.
            foreach (var reason in PurchaseReturnTexts.Reasons)
            {
                options.OpenComponent<MudSelectItem<ReturnReason>>(8);
                options.AddComponentParameter(9, "Value", reason);
                options.AddComponentParameter(10, "ChildContent", Text(PurchaseReturnTexts.Reason(reason)));
                options.CloseComponent();
            }
        }));
        b.CloseComponent();
    }

    private void CreditNoteField(RenderTreeBuilder b)
    {
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Label", "Nota crédito del proveedor");
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Margin", Margin.Dense);
        b.AddComponentParameter(4, "MaxLength", 50);
        b.AddComponentParameter(5, "Value", _creditNote);
        b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _creditNote = value));
        b.CloseComponent();
    }

    private void NotesField(RenderTreeBuilder b)
    {
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Label", "Observaciones");
        // Required only for the Other reason, the same rule CanRegister enforces before
        // registering.
        b.AddComponentParameter(2, "Required", _reason == ReturnReason.Other);
        b.AddComponentParameter(3, "RequiredError", "Obligatorio");
        b.AddComponentParameter(4, "Variant", Variant.Outlined);
        b.AddComponentParameter(5, "Margin", Margin.Dense);
        b.AddComponentParameter(6, "MaxLength", 500);
        b.AddComponentParameter(7, "Value", _notes);
        b.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _notes = value));
        b.CloseComponent();
    }

    /// <summary>
    /// This section renders only when _returnable is loaded, which is why the null-forgiving uses
    /// below hold.
    /// </summary>
    private void LinesContent(RenderTreeBuilder b)
    {
        // The blocker text is shown only in annulment mode; in partial mode it has no effect here.
        if (_kind == ReturnKind.Annulment && _returnable!.AnnulBlocker is { } blocker)
        {
            b.OpenComponent<MudAlert>(0);
            b.AddComponentParameter(1, "Severity", Severity.Warning);
            b.AddComponentParameter(2, "Dense", true);
            b.AddComponentParameter(3, "Class", "mb-3");
            b.AddComponentParameter(4, "ChildContent", Text(blocker));
            b.CloseComponent();
        }

        b.OpenComponent<MudSimpleTable>(5);
        b.AddComponentParameter(6, "Dense", true);
        b.AddComponentParameter(7, "Elevation", 0);
        b.AddComponentParameter(8, "Class", "nx-grid");
        b.AddComponentParameter(9, "ChildContent", new RenderFragment(LinesTable));
        b.CloseComponent();

        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "d-flex flex-wrap gap-6 justify-end mt-3");
        // Annulment totals are taken from the server values; partial totals come from Base, Tax,
        // Additional, Retentions and Total computed on this page.
        if (_kind == ReturnKind.Annulment)
        {
            if (_returnable!.Charges > 0)
                Amount(b, "Fletes y recargos ", PosState.Money(_returnable.Charges));
            Amount(b, "Valor de la anulación ", PosState.Money(_returnable.AnnulTotal), "nx-money");
        }
        else
        {
            Amount(b, "Subtotal ", PosState.Money(Base));
            Amount(b, "IVA ", PosState.Money(Tax));
            if (Additional > 0)
                Amount(b, "Otros impuestos ", PosState.Money(Additional));
            // Retentions are shown with a leading minus sign because Total subtracts them.
            if (Retentions > 0)
                Amount(b, "Retenciones ", "−" + PosState.Money(Retentions));
            Amount(b, "Valor devuelto ", PosState.Money(Total), "nx-money");
        }
        b.CloseElement();
    }

    /// <summary>
    /// A label followed by its value in bold, with an optional CSS class on the wrapper.
    /// </summary>
    private static void Amount(RenderTreeBuilder b, string label, string value, string? cssClass = null)
    {
        b.OpenElement(0, "span");
        if (cssClass is not null) b.AddAttribute(1, "class", cssClass);
        b.AddContent(2, label);
        b.OpenElement(3, "strong");
        b.AddContent(4, value);
        b.CloseElement();
        b.CloseElement();
    }

    private void LinesTable(RenderTreeBuilder b)
    {
        // Header markup is static, so it is added as one raw block.
        b.AddMarkupContent(0,
            "<thead><tr><th>Producto</th>" +
            "<th style=\"text-align:right\">Comprado</th>" +
            "<th style=\"text-align:right\">Devuelto</th>" +
            "<th style=\"text-align:right\">En bodega</th>" +
            "<th style=\"text-align:right\">Disponible</th>" +
            "<th style=\"width:220px\">Devolver</th>" +
            "<th style=\"text-align:right\">Valor</th></tr></thead>");

        b.OpenElement(1, "tbody");
        // One row per returnable line, in the order the server returned them.
        foreach (var line in _returnable!.Lines)
        {
            b.OpenElement(2, "tr");

            b.OpenElement(3, "td");
            b.OpenElement(4, "strong");
            b.AddContent(5, line.Name);
            b.CloseElement();
            b.OpenElement(6, "div");
            b.AddAttribute(7, "class", "nx-text-muted");
            b.AddContent(8, line.Code);
            // The lot suffix appears only for lines with a lot number.
            b.AddContent(9, line.LotNumber is { } lot ? " · Lote " + lot : "");
            b.CloseElement();
            b.CloseElement();

            RightCell(b, line.Purchased);
            RightCell(b, line.Returned);
            RightCell(b, line.InStock);
            RightCell(b, line.Available, strong: true);

            b.OpenElement(10, "td");
            QuantityEditor(b, line);
            b.CloseElement();

            b.OpenElement(11, "td");
            b.AddAttribute(12, "style", "text-align:right");
            b.AddAttribute(13, "class", "nx-money");
            b.AddContent(14, PosState.Money(LineValue(line)));
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// "0.###" shows up to three decimals without trailing zeros, so 2.500 prints as "2.5" and 3 as
    /// "3".
    /// </summary>
    private static void RightCell(RenderTreeBuilder b, decimal value, bool strong = false)
    {
        b.OpenElement(0, "td");
        b.AddAttribute(1, "style", "text-align:right");
        if (strong)
        {
            b.OpenElement(2, "strong");
            b.AddContent(3, value.ToString("0.###"));
            b.CloseElement();
        }
        else
        {
            b.AddContent(4, value.ToString("0.###"));
        }
        b.CloseElement();
    }

    /// <summary>
    /// Three editors by case: a read-only quantity in annulment, a serial picker button for
    /// serial-tracked lines, and a numeric field for the rest.
    /// </summary>
    private void QuantityEditor(RenderTreeBuilder b, ReturnableLineDto l)
    {
        if (_kind == ReturnKind.Annulment)
        {
            b.OpenElement(0, "strong");
            b.AddContent(1, QuantityOf(l).ToString("0.###"));
            b.CloseElement();
        }
        else if (l.TracksSerials)
        {
            b.OpenComponent<MudButton>(2);
            b.AddComponentParameter(3, "Variant", Variant.Outlined);
            b.AddComponentParameter(4, "Size", Size.Small);
            b.AddComponentParameter(5, "StartIcon", SerialsIcon);
            b.AddComponentParameter(6, "Color", Color.Primary);
            // A line with nothing available cannot be picked, and its count stays at 0.
            b.AddComponentParameter(7, "Disabled", l.Available <= 0);
            b.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SerialsAsync(l)));
            b.AddComponentParameter(9, "ChildContent", Text($"Series · {SerialsOf(l).Count}"));
            b.CloseComponent();
        }
        else
        {
            b.OpenComponent<MudNumericField<decimal>>(10);
            b.AddComponentParameter(11, "Value", QuantityOf(l));
            b.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<decimal>(this,
                value => _quantities[l.LineNo] = Math.Clamp(value, 0m, l.Available)));
            b.AddComponentParameter(13, "Min", 0m);
            b.AddComponentParameter(14, "Max", l.Available);
            b.AddComponentParameter(15, "Variant", Variant.Outlined);
            b.AddComponentParameter(16, "Margin", Margin.Dense);
            b.AddComponentParameter(17, "HideSpinButtons", true);
            b.AddComponentParameter(18, "Disabled", l.Available <= 0);
            b.AddComponentParameter(19, "aria-label", "Cantidad a devolver de " + l.Name);
            b.AddComponentParameter(20, "Format", "0.####");
            b.CloseComponent();
        }
    }

    private void SettlementContent(RenderTreeBuilder b)
    {
        b.OpenComponent<MudGrid>(0);
        b.AddComponentParameter(1, "Spacing", 2);
        b.AddComponentParameter(2, "ChildContent", new RenderFragment(grid =>
        {
            Item(grid, 12, null, 6, SettlementChoice);
            Item(grid, 12, null, 6, SettlementDetail);
        }));
        b.CloseComponent();
    }

    private void SettlementChoice(RenderTreeBuilder b)
    {
        // Changing the option does not clear the register or reference entered for another option;
        // RegisterAsync sends only the one that matches.
        b.OpenComponent<MudRadioGroup<ReturnSettlement>>(0);
        b.AddComponentParameter(1, "Value", _settlement);
        b.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<ReturnSettlement>(this, value => _settlement = value));
        b.AddComponentParameter(3, "ChildContent", new RenderFragment(radios =>
        {
            // Account is offered only when the purchase has a supplier, labelled with the current
            // balance owed. Cash and Transfer are always listed, but with no open register the
            // register list is empty, so Cash can never become ready.
            if (HasSupplier)
                SettlementRadio(radios, ReturnSettlement.Account, $"Abono a lo que se le debe ({PosState.Money(SupplierBalance)})");
            SettlementRadio(radios, ReturnSettlement.Cash, "Efectivo a caja");
            SettlementRadio(radios, ReturnSettlement.Transfer, "Transferencia");
        }));
        b.CloseComponent();
    }

    private static void SettlementRadio(RenderTreeBuilder b, ReturnSettlement settlement, string text)
    {
        b.OpenComponent<MudRadio<ReturnSettlement>>(0);
        b.AddComponentParameter(1, "Value", settlement);
        b.AddComponentParameter(2, "Color", Color.Primary);
        b.AddComponentParameter(3, "ChildContent", Text(text));
        b.CloseComponent();
    }

    private void SettlementDetail(RenderTreeBuilder b)
    {
        // Only the register and transfer options need an extra field. Account needs none beyond
        // having a supplier.
        if (_settlement == ReturnSettlement.Cash)
        {
            b.OpenComponent<MudSelect<Guid?>>(0);
            b.AddComponentParameter(1, "Label", "Caja que recibe");
            b.AddComponentParameter(2, "Required", true);
            b.AddComponentParameter(3, "RequiredError", "Obligatorio");
            b.AddComponentParameter(4, "Variant", Variant.Outlined);
            b.AddComponentParameter(5, "Margin", Margin.Dense);
            b.AddComponentParameter(6, "Value", _registerId);
            b.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _registerId = value));
            b.AddComponentParameter(8, "ChildContent", new RenderFragment(options =>
            {
                // Only registers with an open session were kept at load time, so only those appear
                // here.
                foreach (var register in _registers)
                {
                    options.OpenComponent<MudSelectItem<Guid?>>(9);
                    options.AddComponentParameter(10, "Value", (Guid?)register.Id);
                    options.AddComponentParameter(11, "ChildContent", Text($"{register.Name} · {register.BranchName}"));
                    options.CloseComponent();
                }
            }));
            b.CloseComponent();
        }
        else if (_settlement == ReturnSettlement.Transfer)
        {
            b.OpenComponent<MudTextField<string>>(12);
            b.AddComponentParameter(13, "Label", "Referencia de la transferencia");
            b.AddComponentParameter(14, "Required", true);
            b.AddComponentParameter(15, "RequiredError", "Obligatorio");
            b.AddComponentParameter(16, "Variant", Variant.Outlined);
            b.AddComponentParameter(17, "Margin", Margin.Dense);
            // The reference is limited to 80 characters; SettlementReady only requires it to be
            // non-blank.
            b.AddComponentParameter(18, "MaxLength", 80);
            b.AddComponentParameter(19, "Value", _reference);
            b.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _reference = value));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// Wraps plain text as a render fragment for ChildContent parameters; the text is added as
    /// content, not as markup.
    /// </summary>
    private static RenderFragment Text(string text) => b => b.AddContent(0, text);

    /// <summary>
    /// SVG markup strings passed as StartIcon on buttons or as Icon on form sections.
    /// </summary>
    private const string BackIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 11H7.83l4.88-4.88c.39-.39.39-1.03 0-1.42-.39-.39-1.02-.39-1.41 0l-6.59 6.59c-.39.39-.39 1.02 0 1.41l6.59 6.59c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L7.83 13H19c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";

    private const string HoldIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M12,2C6.48,2,2,6.48,2,12s4.48,10,10,10s10-4.48,10-10S17.52,2,12,2z M10,16L10,16c-0.55,0-1-0.45-1-1V9 c0-0.55,0.45-1,1-1l0,0c0.55,0,1,0.45,1,1v6C11,15.55,10.55,16,10,16z M14,16L14,16c-0.55,0-1-0.45-1-1V9c0-0.55,0.45-1,1-1l0,0 c0.55,0,1,0.45,1,1v6C15,15.55,14.55,16,14,16z\"/></g></g>";

    private const string DiscardIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2H8c-1.1 0-2 .9-2 2v10zM18 4h-2.5l-.71-.71c-.18-.18-.44-.29-.7-.29H9.91c-.26 0-.52.11-.7.29L8.5 4H6c-.55 0-1 .45-1 1s.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";

    private const string SaveIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9 16.17L5.53 12.7c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41l4.18 4.18c.39.39 1.02.39 1.41 0L20.29 7.71c.39-.39.39-1.02 0-1.41-.39-.39-1.02-.39-1.41 0L9 16.17z\"/>";

    private const string DataIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14.59 2.59c-.38-.38-.89-.59-1.42-.59H6c-1.1 0-2 .9-2 2v16c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8.83c0-.53-.21-1.04-.59-1.41l-4.82-4.83zM15 18H9c-.55 0-1-.45-1-1s.45-1 1-1h6c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H9c-.55 0-1-.45-1-1s.45-1 1-1h6c.55 0 1 .45 1 1s-.45 1-1 1zm-2-6V3.5L18.5 9H14c-.55 0-1-.45-1-1z\"/>";

    private const string LinesIcon =
        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,2H4C3,2,2,2.9,2,4v3.01C2,7.73,2.43,8.35,3,8.7V20c0,1.1,1.1,2,2,2h14c0.9,0,2-0.9,2-2V8.7c0.57-0.35,1-0.97,1-1.69V4 C22,2.9,21,2,20,2z M14,14h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,13.55,14.55,14,14,14z M20,7H4V4 h16V7z\"/></g>";

    private const string SerialsIcon =
        "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M9.5,6.5v3h-3v-3H9.5 M11,5H5v6h6V5L11,5z M9.5,14.5v3h-3v-3H9.5 M11,13H5v6h6V13L11,13z M17.5,6.5v3h-3v-3H17.5 M19,5h-6v6 h6V5L19,5z M13,13h1.5v1.5H13V13z M14.5,14.5H16V16h-1.5V14.5z M16,13h1.5v1.5H16V13z M13,16h1.5v1.5H13V16z M14.5,17.5H16V19h-1.5 V17.5z M16,16h1.5v1.5H16V16z M17.5,14.5H19V16h-1.5V14.5z M17.5,17.5H19V19h-1.5V17.5z M21,7L21,7c-0.55,0-1-0.45-1-1V4h-2 c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h3c0.55,0,1,0.45,1,1v3C22,6.55,21.55,7,21,7z M22,21v-3c0-0.55-0.45-1-1-1h0 c-0.55,0-1,0.45-1,1v2h-2c-0.55,0-1,0.45-1,1v0c0,0.55,0.45,1,1,1h3C21.55,22,22,21.55,22,21z M3,22h3c0.55,0,1-0.45,1-1v0 c0-0.55-0.45-1-1-1H4v-2c0-0.55-0.45-1-1-1h0c-0.55,0-1,0.45-1,1v3C2,21.55,2.45,22,3,22z M2,3v3c0,0.55,0.45,1,1,1h0 c0.55,0,1-0.45,1-1V4h2c0.55,0,1-0.45,1-1v0c0-0.55-0.45-1-1-1H3C2.45,2,2,2.45,2,3z\"/>";

    private const string SettlementIcon =
        "<g><path d=\"M0 0v24h24V0H0zm1 13V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4c-1.66 0-3-1.34-3-3zm22 5c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1v10z\" fill=\"none\"/><path d=\"M23 8v10c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1zM4 16c-1.66 0-3-1.34-3-3V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4zm3-6c0 1.66 1.34 3 3 3s3-1.34 3-3-1.34-3-3-3-3 1.34-3 3z\"/></g>";
}
