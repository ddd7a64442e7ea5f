/*
 * Shows each customer's receivable balance next to the advance they hold, and runs the actions
 * that change either: account payments, advances received, advances crossed against debt, and
 * manual debts. Each action opens a dialog. Only a dialog that is not cancelled leads to a server
 * call or to a reload through LoadAsync, which refreshes both lists. Payments and advances then
 * open a printable receipt through TicketPreviewDialog.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Sales;

/// <summary>
/// Cartera: el saldo de cada cliente por edades, el abono a su cuenta
/// (<see cref="CustomerPaymentDialog"/>) y las deudas registradas a mano
/// (<see cref="ManualDebtDialog"/>) y el anticipo que deja un cliente (<see cref="ReceivePaymentDialog"/>).
/// </summary>
[RequirePermission("sales.credit")]
[Route("/ventas/cartera")]
public partial class ReceivablesPage
{
    [Inject] private ICommercialClient Commercial { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IAdvanceClient Advances { get; set; } = default!;
    [Inject] private ICustomerClient Customers { get; set; } = default!;

    private IReadOnlyList<ReceivableRowDto> _rows = [];
    private IReadOnlyList<AdvanceBalanceDto> _advances = [];
    private CustomerDto? _advanceCustomer;
    private bool _loading = true;
    private string? _error;

    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// The two reads run one after the other, so if the first throws, _advances keeps its earlier
    /// value. _error is not reset here; the actions reset it before they start.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            _rows = await Commercial.GetReceivablesAsync();
            _advances = await Advances.GetAdvanceBalancesAsync(AdvancePartyKind.Customer, true);
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    private async Task PayAsync(ReceivableRowDto row)
    {
        _error = null;
        try
        {
            // The account is fetched before the dialog opens, so a failure here shows in _error
            // and no dialog appears.
            var account = await Commercial.GetCustomerAccountAsync(row.CustomerId);
            var dialog = await Dialogs.ShowAsync<CustomerPaymentDialog>("Abono de " + row.Name,
                new DialogParameters<CustomerPaymentDialog> { { x => x.Account, account }, { x => x.Row, row } },
                new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
            if ((await dialog.Result) is not { Canceled: false, Data: ReceivePaymentRequest request }) return;
            var receipt = await Commercial.PayCustomerAccountAsync(row.CustomerId, request);
            Snackbar.Add($"Abono {receipt.Number} registrado.", Severity.Success);
            // The list is reloaded before the receipt preview, so the new balance is already shown
            // behind it. The print is requested through the lambda passed to the preview.
            await LoadAsync();
            await TicketPreviewDialog.ShowAsync(Dialogs, "Recibo " + receipt.Number, () => Commercial.GetReceiptPrintAsync(receipt.Id));
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task<IEnumerable<CustomerDto>> SearchCustomersAsync(string? text, CancellationToken ct)
    {
        var page = await Customers.GetCustomersAsync(string.IsNullOrWhiteSpace(text) ? null : text, 0, 15, ct);
        // The anonymous consumer leaves no money on account.
        return page.Items.Where(c => c.IsActive && !c.IsFinalConsumer);
    }

    /// <summary>The customer picked leaves money on account; its receipt is offered as the layaway's is.</summary>
    private async Task ReceiveAdvanceAsync()
    {
        // Does nothing until a customer has been picked.
        if (_advanceCustomer is not { } customer) return;
        _error = null;
        try
        {
            // No Amount is passed here, unlike the gift card dialog, so the payment dialog gets no
            // preset value from this page.
            var dialog = await Dialogs.ShowAsync<ReceivePaymentDialog>("Anticipo de " + customer.Name, new DialogParameters<ReceivePaymentDialog>(),
                new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
            if ((await dialog.Result) is not { Canceled: false, Data: ReceivePaymentRequest request }) return;
            var advance = await Advances.ReceiveCustomerAdvanceAsync(customer.Id, request);
            Snackbar.Add($"Anticipo {advance.Number} recibido.", Severity.Success);
            // Clearing the pick resets the picker, so the next advance needs a new customer.
            _advanceCustomer = null;
            await LoadAsync();
            await TicketPreviewDialog.ShowAsync(Dialogs, "Recibo " + advance.Number, () => Advances.GetAdvancePrintAsync(advance.Id));
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>Lo que el cliente tiene de anticipo sin cruzar.</summary>
    private decimal Advance(Guid customerId) => _advances.FirstOrDefault(a => a.PartyId == customerId)?.Balance ?? 0;

    private async Task ApplyAdvanceAsync(ReceivableRowDto row)
    {
        // The dialog gets what the customer holds and what they owe; Available is 0 when the
        // customer has no advance row. The page makes no crossing call itself, and any close that
        // is not cancelled only reloads.
        var dialog = await Dialogs.ShowAsync<ApplyAdvanceDialog>("Cruzar anticipo de " + row.Name,
            new DialogParameters<ApplyAdvanceDialog>
            {
                { x => x.Party, AdvancePartyKind.Customer }, { x => x.PartyId, row.CustomerId },
                { x => x.Available, Advance(row.CustomerId) }, { x => x.Debt, row.Balance },
            },
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        if ((await dialog.Result) is { Canceled: false }) await LoadAsync();
    }

    private async Task ManualDebtAsync(ReceivableRowDto? row)
    {
        // Called with null, the dialog gets no party and no document. Called from a row, it gets
        // that customer's id and document.
        var dialog = await Dialogs.ShowAsync<ManualDebtDialog>("Deuda de un cliente",
            new DialogParameters<ManualDebtDialog> { { x => x.Kind, ManualDebtKind.Receivable }, { x => x.PartyId, row?.CustomerId }, { x => x.PartyDocument, row?.Document } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        if ((await dialog.Result) is { Canceled: false }) await LoadAsync();
    }
}
