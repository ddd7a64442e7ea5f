/*
 * Loads one supplier's account and its payments once when the dialog starts, and keeps an
 * ApiException's message in _error instead of throwing. Receipt links each payment entry to its
 * payment through the entry's DocumentId, and Label names each entry.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Purchases;

/// <summary>
/// El estado de cuenta de un proveedor (<c>suppliers/{id}/account</c>): plazo, saldo, lo vencido y sus
/// movimientos; cada abono vuelve a imprimir su recibo.
/// </summary>
public partial class SupplierAccountDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public Guid SupplierId { get; set; }

    [Inject] private IPayablesClient Payables { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private IDesignedDocumentsClient Designs { get; set; } = null!;

    private SupplierAccountDto? _account;
    /// <summary>
    /// Starts empty, so Receipt finds no receipt for any entry until the payments load.
    /// </summary>
    private IReadOnlyList<SupplierPaymentDto> _payments = [];
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // The payments load only after the account loads; if the account call throws,
            // _payments stays empty.
            _account = await Payables.GetSupplierAccountAsync(SupplierId);
            _payments = await Payables.GetSupplierPaymentsAsync(SupplierId);
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>El recibo del abono de ese movimiento.</summary>
    private SupplierPaymentDto? Receipt(SupplierEntryDto e) =>
        e.Type == SupplierEntryType.Payment ? _payments.FirstOrDefault(p => p.Id == e.DocumentId) : null;

    /// <summary>
    /// Invoices split by source, and any type not listed falls to "Abono anulado".
    /// </summary>
    private static string Label(SupplierEntryDto e) => e.Type switch
    {
        SupplierEntryType.Invoice => e.Source == EntrySource.ManualDebt ? "Deuda manual" : "Compra",
        SupplierEntryType.Payment => "Abono",
        SupplierEntryType.Return => "Devolución",
        SupplierEntryType.Correction => "Corrección",
        _ => "Abono anulado",
    };
}
