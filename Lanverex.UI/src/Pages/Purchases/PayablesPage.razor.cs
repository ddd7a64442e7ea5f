/*
 * Loads supplier balances, recent supplier payments and supplier advance balances one after
 * another, then opens dialogs to pay, give or apply an advance, view an account and record a
 * manual debt. Each dialog that changes data reloads all three lists when it ends confirmed.
 * Payments and advances then show their printable receipt. Advance balances are matched to payable
 * rows by supplier id.
 */
using Lanverex.Contracts;
using Lanverex.UI.Pages.Sales;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Purchases;

/// <summary>
/// Cuentas por pagar: el saldo de cada proveedor por edades de vencimiento, el
/// pago (abono) a uno de ellos, su estado de cuenta (<see cref="SupplierAccountDialog"/>), las deudas
/// registradas a mano (<see cref="ManualDebtDialog"/>), los últimos pagos registrados, cada uno con su recibo,
/// y los anticipos entregados (<see cref="GiveAdvanceDialog"/>).
/// </summary>
[RequirePermission("purchases.manage")]
[Route("/compras/cuentas-por-pagar")]
public partial class PayablesPage
{
    [Inject] private IPayablesClient Payables { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDesignedDocumentsClient Designs { get; set; } = default!;
    [Inject] private IAdvanceClient Advances { get; set; } = default!;

    private IReadOnlyList<PayableRowDto> _rows = [];
    private IReadOnlyList<SupplierPaymentDto> _payments = [];
    private IReadOnlyList<AdvanceBalanceDto> _advances = [];
    private bool _loading = true;
    private string? _error;

    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// The three reads share one try, so a failure leaves the later lists as they were; _loading is
    /// cleared in every case.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            _rows = await Payables.GetPayablesAsync();
            _payments = await Payables.GetSupplierPaymentsAsync();
            _advances = await Advances.GetAdvanceBalancesAsync(AdvancePartyKind.Supplier, true);
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    private async Task PayAsync(PayableRowDto row)
    {
        var dialog = await Dialogs.ShowAsync<SupplierPaymentDialog>("Pago a " + row.Name,
            new DialogParameters<SupplierPaymentDialog> { { x => x.SupplierId, row.SupplierId }, { x => x.Balance, row.Balance } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // Only a confirmed dialog that returns a SupplierPaymentDto counts as a payment. The lists
        // reload before the receipt preview, so the new balance is already shown behind it.
        if ((await dialog.Result) is { Canceled: false, Data: SupplierPaymentDto paid })
        {
            Snackbar.Add($"Pago {paid.Number} registrado.", Severity.Success);
            await LoadAsync();
            await DocumentPreview.SupplierPaymentAsync(Dialogs, Designs, paid);
        }
    }

    private async Task GiveAdvanceAsync()
    {
        var dialog = await Dialogs.ShowAsync<GiveAdvanceDialog>("Anticipo a un proveedor", new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // A cancelled dialog, or a result without an AdvanceDto, ends here without reloading.
        if ((await dialog.Result) is not { Canceled: false, Data: AdvanceDto advance }) return;
        Snackbar.Add($"Anticipo {advance.Number} entregado.", Severity.Success);
        await LoadAsync();
        // The print call is passed as a lambda, so it runs only when TicketPreviewDialog invokes
        // it.
        await TicketPreviewDialog.ShowAsync(Dialogs, "Recibo " + advance.Number, () => Advances.GetAdvancePrintAsync(advance.Id));
    }

    /// <summary>Lo que el proveedor tiene de anticipo sin cruzar.</summary>
    private decimal Advance(Guid supplierId) => _advances.FirstOrDefault(a => a.PartyId == supplierId)?.Balance ?? 0;

    /// <summary>
    /// Hands the dialog both sides of the crossing: Available comes from the advance balances
    /// loaded with the page, and Debt is the row balance, e.g. 300 available against 500 owed.
    /// </summary>
    private async Task ApplyAdvanceAsync(PayableRowDto row)
    {
        var dialog = await Dialogs.ShowAsync<ApplyAdvanceDialog>("Cruzar anticipo de " + row.Name,
            new DialogParameters<ApplyAdvanceDialog>
            {
                { x => x.Party, AdvancePartyKind.Supplier }, { x => x.PartyId, row.SupplierId },
                { x => x.Available, Advance(row.SupplierId) }, { x => x.Debt, row.Balance },
            },
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        if ((await dialog.Result) is { Canceled: false }) await LoadAsync();
    }

    /// <summary>
    /// Only the showing of the dialog is awaited, not its result, and nothing reloads afterwards.
    /// </summary>
    private Task AccountAsync(PayableRowDto row) => Dialogs.ShowAsync<SupplierAccountDialog>("Estado de cuenta de " + row.Name,
        new DialogParameters<SupplierAccountDialog> { { x => x.SupplierId, row.SupplierId } },
        new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });

    /// <summary>
    /// A null row opens the dialog with no supplier or tax id preset. From a row, both come
    /// prefilled, and the kind is always Payable.
    /// </summary>
    private async Task ManualDebtAsync(PayableRowDto? row)
    {
        var dialog = await Dialogs.ShowAsync<ManualDebtDialog>("Deuda con un proveedor",
            new DialogParameters<ManualDebtDialog> { { x => x.Kind, ManualDebtKind.Payable }, { x => x.PartyId, row?.SupplierId }, { x => x.PartyDocument, row?.TaxId } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        if ((await dialog.Result) is { Canceled: false }) await LoadAsync();
    }
}
