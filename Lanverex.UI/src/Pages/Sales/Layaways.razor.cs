/*
 * Drives a page that lists layaways and lets staff take part payments, deliver paid layaways and
 * void them. LoadAsync refetches the list from the commercial API whenever a filter changes or an
 * action succeeds, and keeps the shared rows and the "more" flag current. Delivery and voiding
 * both need a register resolved from the terminal first. Voiding also asks for a reason and then
 * for supervisor approval before the API is called. API errors are shown as snackbars and never
 * rethrown.
 */
using Lanverex.Contracts;
using Microsoft.AspNetCore.Components;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;
using MudBlazor;

namespace Lanverex.UI.Pages.Sales;

[RequirePermission("sales.layaways")]
[Route("/ventas/apartados")]
public partial class Layaways
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private TerminalRegister Terminal { get; set; } = default!;
    [Inject] private SupervisorPrompt Supervisor { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private IPosDevices Devices { get; set; } = default!;
    [Inject] private ICommercialClient Commercial { get; set; } = default!;

    private IReadOnlyList<LayawayDto> _rows = [];
    /// <summary>
    /// Ids of rows whose details are shown; survives reloads, so an id may stay here after its row
    /// leaves the list.
    /// </summary>
    private readonly HashSet<Guid> _expanded = [];

    private string? _search;
    private DateRange? _range = DocumentFilterBar.Recent();
    /// <summary>
    /// Starts true, so the first load asks the API for open layaways only.
    /// </summary>
    private bool _openOnly = true;
    private bool _more;
    private bool _loading = true;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true;
        // Asks for 101 rows and lets DocumentFilterBar.Cut split the answer into the rows to show
        // and whether more exist, so one extra row can signal a further page without a second
        // call.
        try
        {
            (_rows, _more) = DocumentFilterBar.Cut(await Commercial.GetLayawaysAsync(
                _openOnly,
                search: DocumentFilterBar.Text(_search),
                from: DocumentFilterBar.From(_range),
                to: DocumentFilterBar.To(_range),
                take: 101));
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Each filter change stores the new value before reloading, because LoadAsync reads the fields
    /// rather than taking parameters.
    /// </summary>
    private Task RangeChanged(DateRange? r) { _range = r; return LoadAsync(); }
    private Task SearchChanged(string? s) { _search = s; return LoadAsync(); }
    private Task OpenOnlyChanged(bool v) { _openOnly = v; return LoadAsync(); }

    private void Toggle(Guid id)
    {
        // Remove returns false when the id was absent, so one call flips the row between expanded
        // and collapsed.
        if (!_expanded.Remove(id)) _expanded.Add(id);
    }

    private async Task PayAsync(LayawayDto l)
    {
        var r = await Dialogs.ShowAsync<ReceivePaymentDialog>(
            "Abono a " + l.Number,
            new DialogParameters<ReceivePaymentDialog> { { x => x.Due, l.Balance } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await r.Result;
        // A dismissed dialog, or one whose data is not a payment request, ends the method without
        // calling the API.
        if (result is null || result.Canceled) return;
        if (result.Data is not ReceivePaymentRequest request) return;

        try
        {
            var after = await Commercial.PayLayawayAsync(l.Id, request);
            // The receipt to offer for printing is taken as the payment with the latest IssuedUtc
            // in the updated layaway; with no payments none is shown.
            var receipt = after.Payments.OrderByDescending(p => p.IssuedUtc).FirstOrDefault();

            // A balance above zero reports what is still owed; zero or less means fully paid and
            // ready for delivery.
            Snackbar.Add(after.Balance > 0
                ? $"Abono recibido. Saldo: {PosState.Money(after.Balance)}."
                : "Apartado pagado. Ya se puede entregar.", Severity.Success);
            await LoadAsync();

            // The ticket preview opens only after the list has been reloaded.
            if (receipt is not null)
                await TicketPreviewDialog.ShowAsync(Dialogs, "Recibo " + receipt.Number,
                    () => Commercial.GetReceiptPrintAsync(receipt.Id));
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
    }

    private async Task CompleteAsync(LayawayDto l)
    {
        // A null register means no shift is open on this terminal; the method stops before any
        // server call.
        var registerId = await Terminal.ResolveAsync();
        if (registerId is null)
        {
            Snackbar.Add("Abra un turno en una caja para entregar el apartado.", Severity.Warning);
            return;
        }

        try
        {
            var sale = await Commercial.CompleteLayawayAsync(l.Id, registerId.Value);
            Snackbar.Add($"Apartado entregado con la venta {sale.Number}.", Severity.Success);
            await LoadAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
    }

    private async Task CancelAsync(LayawayDto l, LayawayRefund refund)
    {
        var registerId = await Terminal.ResolveAsync();
        if (registerId is null)
        {
            Snackbar.Add("Abra un turno en una caja para anular el apartado.", Severity.Warning);
            return;
        }

        // The order is register, then reason, then supervisor approval; cancelling either prompt
        // stops the void with no server call.
        var reason = await AskReasonAsync(l);
        if (reason is null) return;

        var (approved, supervisorUserId) = await Supervisor.EnsureAsync(
            "sales.void", $"Anular el apartado {l.Number}", reason);
        if (!approved) return;

        try
        {
            var after = await Commercial.CancelLayawayAsync(
                l.Id, new CancelLayawayRequest(registerId.Value, reason, refund, supervisorUserId));

            // A gift card code in the reply means the refund went to a new card; otherwise staff
            // are told to hand back the paid amount in cash.
            Snackbar.Add(after.RefundGiftCardCode is not null
                ? $"Apartado anulado. Se emitió la tarjeta regalo {after.RefundGiftCardCode} por {PosState.Money(after.Paid)}."
                : $"Apartado anulado. Entregue {PosState.Money(after.Paid)} en efectivo.", Severity.Success);
            await LoadAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
    }

    private async Task<string?> AskReasonAsync(LayawayDto l)
    {
        var r = await Dialogs.ShowAsync<ReasonDialog>(
            "Anular " + l.Number,
            new DialogParameters<ReasonDialog>
            {
                { x => x.Message, "La mercancía vuelve a estar disponible para la venta." },
            },
            new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = true });
        var result = await r.Result;
        // Returns null when the dialog is dismissed or its data is not a string, which CancelAsync
        // treats as a cancellation.
        return result is null || result.Canceled ? null : result.Data as string;
    }

    private Task ReceiptTicketAsync(ReceiptDto p) => TicketPreviewDialog.ShowAsync(
        Dialogs, "Recibo " + p.Number, () => Commercial.GetReceiptPrintAsync(p.Id));

    private Task PrintAsync(LayawayDto l) => TicketPreviewDialog.ShowAsync(
        Dialogs, "Apartado " + l.Number, () => Commercial.GetLayawayPrintAsync(l.Id));
}
