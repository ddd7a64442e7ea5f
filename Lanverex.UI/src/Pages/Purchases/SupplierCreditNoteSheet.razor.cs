/*
 * Records a supplier credit note from a form and keeps the unfinished form as a held draft. On
 * start it loads the cash registers that have an open session and the suppliers. If the "espera"
 * query value names a held document, it restores that document's state. It then starts a
 * SheetDraft that reads the form through Snapshot as serialized JSON. Changing the supplier or the
 * class resets the fields that depend on it. RegisterAsync checks CanRegister and asks for
 * supervisor authorization before sending the note, and only then discards the draft.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;
using System.Text.Json;

namespace Lanverex.UI.Pages.Purchases;

/// <summary>
/// Nota crédito de proveedor: abona a lo que se le debe, entra efectivo a caja
/// o llega por transferencia. Puede citar una compra ya registrada del proveedor.
/// </summary>
public partial class SupplierCreditNoteSheet : IDisposable
{
    private IReadOnlyList<SupplierDto> _suppliers = [];

    private List<RegisterAdminDto> _registers = [];

    private PurchaseReturnTexts.DiscountClass _class = PurchaseReturnTexts.DiscountClass.Conditional;
    private CreditConcept _concept = CreditConcept.EarlyPayment;
    private ReturnSettlement _settlement = ReturnSettlement.Account;

    [SupplyParameterFromQuery(Name = "espera")]
    public Guid? HeldFromQuery { get; set; }

    // Estado capturado.
    private Guid? _heldId;
    private SheetDraft _draft = null!;
    private SheetDraftGuard? _guard;
    private const string _listUrl = "compras/notas-credito";
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    private sealed record NoteSheetState(Guid SupplierId, Guid? PurchaseId, PurchaseReturnTexts.DiscountClass Class,
        CreditConcept Concept, decimal TaxPercent, decimal Base, string CreditNote, string? Notes,
        ReturnSettlement Settlement, Guid? RegisterId, string? Reference);
    private Guid? _supplierId;
    private PurchaseDto? _purchase;
    private decimal _taxPercent, _base;
    private string _creditNote = "", _notes = "", _reference = "";
    private Guid? _registerId;
    private string? _error;
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var registers = await Stores.GetRegistersAsync();
            // Only registers with an open session are kept, because a cash settlement must name
            // one of them.
            _registers = [.. registers.Where(r => r.HasOpenSession)];
        }
        catch (ApiException)
        {
            // If the registers fail to load, the list is left empty, so SupplierChanged never
            // picks Cash by default.
            _registers = [];
        }
        // A register is preselected only when exactly one is open; with two, the value stays null
        // and CanRegister blocks Cash until the user chooses.
        _registerId = _registers.Count == 1 ? _registers[0].Id : null;

        try
        {
            _suppliers = await Advanced.GetSuppliersAsync();
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }

        if (HeldFromQuery is { } id)
        {
            // Resuming runs before the draft exists, so Start below gets the restored held id and
            // the restored payload instead of creating a new held document.
            await ResumeAsync(id);
        }

        _draft = new SheetDraft(Held, HeldDocumentKind.SupplierCreditNote, Snapshot);
        // When the draft creates a held document, its id is kept so later snapshots go to the same
        // document.
        _draft.Created += created => _heldId = created;
        _draft.Start(_heldId, Snapshot()?.Payload);
    }

    public void Dispose() => _draft?.Dispose();

    private SheetDraft.Snapshot? Snapshot()
    {
        if (_supplierId is not { } supplier)
        {
            // With no supplier chosen there is nothing to hold, so no snapshot is produced.
            return null;
        }
        var state = new NoteSheetState(supplier, _purchase?.Id, _class, _concept, _taxPercent, _base,
            _creditNote, _notes, _settlement, _registerId, _reference);
        // The snapshot total is the base plus the rounded tax; for example, a base of 100000 at
        // 19% gives 119000.
        return new SheetDraft.Snapshot(
            "Nota crédito · " + Supplier?.Name + (string.IsNullOrWhiteSpace(_creditNote) ? "" : " · " + _creditNote),
            PurchaseReturnTexts.Concept(_concept), _base + Tax, 1,
            System.Text.Json.JsonSerializer.Serialize(state, Json));
    }

    private async Task ResumeAsync(Guid id)
    {
        try
        {
            var held = await Held.GetHeldDocumentAsync(id);
            // A null payload is read as an empty JSON object rather than passed on as null.
            var state = System.Text.Json.JsonSerializer.Deserialize<NoteSheetState>(held.Payload ?? "{}", Json);
            if (state is null)
            {
                return;
            }
            _heldId = held.Id;
            // SupplierChanged clears the purchase and sets a default settlement. It runs before
            // the purchase is reloaded and the saved fields are assigned, so the saved settlement
            // overrides that default.
            SupplierChanged(state.SupplierId);
            if (state.PurchaseId is { } purchaseId)
            {
                _purchase = await Returns.GetPurchaseForReturnAsync(purchaseId);
            }
            (_class, _concept, _taxPercent, _base, _creditNote, _notes, _settlement, _registerId, _reference)
                = (state.Class, state.Concept, state.TaxPercent, state.Base, state.CreditNote, state.Notes,
                    state.Settlement, state.RegisterId, state.Reference);
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
    }

    /// <summary>
    /// This is null when the suppliers failed to load or the id is not among them.
    /// </summary>
    private SupplierDto? Supplier => _suppliers.FirstOrDefault(s => s.Id == _supplierId);

    /// <summary>Compras del proveedor elegido; sin proveedor no hay nada que buscar.</summary>
    private async Task<IEnumerable<PurchaseDto>> SearchPurchases(string? text, CancellationToken ct)
    {
        if (_supplierId is not { } supplier)
        {
            return [];
        }
        try
        {
            // The search is limited to the chosen supplier and to 20 results.
            return await Returns.SearchPurchasesAsync(text, supplier, 20, ct);
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
            return [];
        }
    }

    private static string PurchaseLabel(PurchaseDto? purchase) => purchase is null
        ? ""
        : $"{purchase.Number} · {purchase.OccurredUtc.ToBusinessTime():dd/MM/yyyy}"
        + (string.IsNullOrWhiteSpace(purchase.InvoiceReference) ? "" : $" · Fact. {purchase.InvoiceReference}")
        + $" · {PosState.Money(purchase.Total)}";

    private void SupplierChanged(Guid? supplierId)
    {
        _supplierId = supplierId;
        _purchase = null;
        // If the supplier is owed a balance, the default is Account. Otherwise it is Cash when any
        // register is open, and Transfer when none is; for example, a balance of 0 with no open
        // register gives Transfer.
        _settlement = (Supplier?.Balance ?? 0m) > 0m
            ? ReturnSettlement.Account
            : _registers.Count > 0 ? ReturnSettlement.Cash : ReturnSettlement.Transfer;
    }

    private void ClassChanged(PurchaseReturnTexts.DiscountClass c)
    {
        _class = c;
        // The first concept listed for the new class becomes the selected concept.
        _concept = PurchaseReturnTexts.ConceptsOf(c)[0];
        // Unconditional discounts default to 19% tax; every other class defaults to 0%.
        _taxPercent = c == PurchaseReturnTexts.DiscountClass.Unconditional ? 19m : 0m;
    }

    /// <summary>
    /// Tax is rounded to whole units with halves rounded up; for example, 100050 at 19% gives
    /// 19009.5, which becomes 19010.
    /// </summary>
    private decimal Tax => Math.Round(_base * _taxPercent / 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// An Other concept needs notes. A cash settlement needs a register, and a transfer needs a
    /// reference.
    /// </summary>
    private bool CanRegister => _supplierId is not null && _base > 0m
        && !string.IsNullOrWhiteSpace(_creditNote)
        && (_concept != CreditConcept.Other || !string.IsNullOrWhiteSpace(_notes))
        && (_settlement != ReturnSettlement.Cash || _registerId is not null)
        && (_settlement != ReturnSettlement.Transfer || !string.IsNullOrWhiteSpace(_reference));

    private async Task RegisterAsync()
    {
        if (!CanRegister)
        {
            return;
        }
        // If authorization is refused, nothing changes and the draft keeps running.
        var (ok, authorizationId) = await Supervisor.EnsureAsync("purchases.returns", "Nota crédito de proveedor");
        if (!ok)
        {
            return;
        }

        _busy = true;
        _error = null;
        // The draft is paused for the request, then discarded on success or resumed on an API
        // error so the form stays held.
        await _draft.PauseAsync();
        try
        {
            var created = await Returns.CreateSupplierCreditNoteAsync(new CreateSupplierCreditNoteRequest(
                _supplierId!.Value, _purchase?.Id, _concept, _notes, _creditNote, _base, _taxPercent, _settlement,
                _settlement == ReturnSettlement.Cash ? _registerId : null,
                _settlement == ReturnSettlement.Transfer ? _reference : null,
                AuthorizationId: authorizationId));
            await _draft.DiscardAsync();
            await DocumentPreview.PurchaseReturnAsync(Dialogs, Designs, created);
            // The user returns to the list only after the preview of the created note.
            Nav.NavigateTo(_listUrl);
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
            _draft.Resume();
        }
        finally
        {
            _busy = false;
        }
    }
}
