/*
 * Records one payment to a supplier, starting with the amount set to the balance passed in and the
 * method set to transfer. PayAsync builds the request from the chosen method and closes with the
 * returned payment. It reuses the same operation key on every attempt.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Purchases;

/// <summary>
/// Un pago (abono) a un proveedor: cuánto, con qué medio y, en efectivo, de qué
/// caja sale. Cierra con el pago registrado.
/// </summary>
public partial class SupplierPaymentDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public Guid SupplierId { get; set; }
    [Parameter] public decimal Balance { get; set; }

    [Inject] private IPayablesClient Payables { get; set; } = null!;
    [Inject] private IStoreClient Stores { get; set; } = null!;

    /// <summary>Made once per dialog, so a retry after an error carries the same key.</summary>
    private readonly Guid _operationKey = Guid.NewGuid();
    private List<RegisterAdminDto> _registers = [];
    private decimal _amount;
    private PayMethod _method = PayMethod.Transfer;
    private Guid? _register;
    private string? _reference, _notes;
    private bool _busy;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        _amount = Balance;
        try
        {
            // Only registers with an open session can pay in cash; the first becomes the default.
            _registers = (await Stores.GetRegistersAsync()).Where(r => r.HasOpenSession).ToList();
            _register = _registers.FirstOrDefault()?.Id;
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Any method other than the three named ones is labelled Otro.
    /// </summary>
    private static string MethodName(PayMethod m) => m switch
    {
        PayMethod.Cash => "Efectivo",
        PayMethod.Transfer => "Transferencia",
        PayMethod.Card => "Tarjeta",
        _ => "Otro",
    };

    private async Task PayAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // Cash sends an empty reference and the register. Any other method sends the
            // reference, or an empty string, and no register.
            var cash = _method == PayMethod.Cash;
            var paid = await Payables.PaySupplierAsync(SupplierId, new PaySupplierRequest(
                _amount, _method, MethodName(_method), cash ? "" : _reference ?? "", _notes ?? "",
                cash ? _register : null, _operationKey));
            MudDialog.Close(DialogResult.Ok(paid));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
