/*
 * Builds and sends one supplier advance. On open it offers only registers with an open session and
 * only cash or transfer methods, and preselects the first of each. GiveAsync gets the supervisor's
 * approval first, passes the returned authorization with the request, and closes with the created
 * AdvanceDto as the dialog result.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Purchases;

/// <summary>
/// Un anticipo entregado a un proveedor: a quién, cuánto, en efectivo (de qué caja sale) o por
/// transferencia (con su referencia). Cierra con el anticipo registrado.
/// </summary>
public partial class GiveAdvanceDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Inject] private IAdvanceClient Advances { get; set; } = null!;
    [Inject] private IInventoryAdvancedClient Suppliers { get; set; } = null!;
    [Inject] private IStoreClient Stores { get; set; } = null!;
    [Inject] private SupervisorPrompt Supervisor { get; set; } = null!;

    private List<RegisterAdminDto> _registers = [];
    private List<PaymentMethodDto> _methods = [];
    private SupplierDto? _supplier;
    private PaymentMethodDto? _method;
    private decimal _amount;
    private Guid? _register;
    private string? _reference, _note;
    private bool _busy;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Cash must come out of a register with an open session, so closed registers are never
            // offered.
            _registers = (await Stores.GetRegistersAsync()).Where(r => r.HasOpenSession).ToList();
            _register = _registers.FirstOrDefault()?.Id;
            // The server gives an advance only in cash or by transfer.
            _methods = (await Stores.GetPaymentMethodsAsync()).Where(m => m.Kind is PayMethod.Cash or PayMethod.Transfer)
                .OrderBy(m => m.SortOrder).ToList();
            _method = _methods.FirstOrDefault();
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Blank or whitespace text is sent as null, and inactive suppliers are dropped from the
    /// suggestions.
    /// </summary>
    private async Task<IEnumerable<SupplierDto>> SearchSuppliersAsync(string? text, CancellationToken ct) =>
        (await Suppliers.GetSuppliersAsync(string.IsNullOrWhiteSpace(text) ? null : text, ct)).Where(s => s.IsActive);

    private async Task GiveAsync()
    {
        // Assumes a supplier is already chosen. When the supervisor check is refused, nothing is
        // sent and the dialog stays open.
        var (allowed, authorization) = await Supervisor.EnsureAsync("purchases.manage", "Anticipo a " + _supplier!.Name);
        if (!allowed) return;
        _busy = true;
        _error = null;
        try
        {
            // Cash sends the register and no reference; transfer sends the reference and no
            // register, e.g. a transfer with a register still selected sends null for it.
            var cash = _method!.Kind == PayMethod.Cash;
            var advance = await Advances.GiveAdvanceAsync(AdvancePartyKind.Supplier, new GiveAdvanceRequest(
                _supplier.Id, _amount, _method.Kind, cash ? _register : null, _method.Id, cash ? null : _reference, _note, authorization));
            MudDialog.Close(DialogResult.Ok(advance));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
