using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Sales;

/// <summary>
/// Cartera: el saldo de cada cliente por edades, el abono a su cuenta
/// (<see cref="CustomerPaymentDialog"/>) y las deudas registradas a mano
/// (<see cref="ManualDebtDialog"/>).
/// </summary>
[RequirePermission("sales.credit")]
[Route("/ventas/cartera")]
public partial class ReceivablesPage
{
    [Inject] private ICommercialClient Commercial { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    private IReadOnlyList<ReceivableRowDto> _rows = [];
    private bool _loading = true;
    private string? _error;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true;
        try { _rows = await Commercial.GetReceivablesAsync(); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    private async Task PayAsync(ReceivableRowDto row)
    {
        _error = null;
        try
        {
            var account = await Commercial.GetCustomerAccountAsync(row.CustomerId);
            var dialog = await Dialogs.ShowAsync<CustomerPaymentDialog>("Abono de " + row.Name,
                new DialogParameters<CustomerPaymentDialog> { { x => x.Account, account }, { x => x.Row, row } },
                new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
            if ((await dialog.Result) is not { Canceled: false, Data: ReceivePaymentRequest request }) return;
            var receipt = await Commercial.PayCustomerAccountAsync(row.CustomerId, request);
            Snackbar.Add($"Abono {receipt.Number} registrado.", Severity.Success);
            await LoadAsync();
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task ManualDebtAsync(ReceivableRowDto? row)
    {
        var dialog = await Dialogs.ShowAsync<ManualDebtDialog>("Deuda de un cliente",
            new DialogParameters<ManualDebtDialog> { { x => x.Kind, ManualDebtKind.Receivable }, { x => x.PartyId, row?.CustomerId }, { x => x.PartyDocument, row?.Document } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        if ((await dialog.Result) is { Canceled: false }) await LoadAsync();
    }
}
