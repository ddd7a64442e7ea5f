/*
 * Lists gift cards and vouchers from ICommercialClient, filtered by the search box, and lets the
 * user issue or void one. Every successful change ends in LoadAsync, so the grid shows the
 * server's state rather than a locally edited copy. API failures land in _error instead of leaving
 * the page.
 */
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Sales;

/// <summary>El maestro de tarjetas regalo (<c>gift-cards</c>): saldo, vigencia, anulación y la emisión de bonos
/// (<see cref="IssueGiftCardDialog"/>).</summary>
[RequirePermission("giftcards.manage")]
[Route("/ventas/tarjetas")]
public partial class GiftCardsPage
{
    [Inject] private ICommercialClient Commercial { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    private string? _search;
    private IReadOnlyList<GiftCardDto> _cards = [];
    private bool _busy;
    private string? _error;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _busy = true;
        _error = null;
        // A blank or whitespace-only search is sent as null; anything else is trimmed, so "  B12 "
        // is searched as "B12". Only ApiException is caught, and other exceptions propagate.
        try { _cards = await Commercial.GetGiftCardsAsync(string.IsNullOrWhiteSpace(_search) ? null : _search.Trim()); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task IssueAsync()
    {
        var dialog = await Dialogs.ShowAsync<IssueGiftCardDialog>("Emitir bono", new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // Cancelling, or a result whose Data is not a GiftCardDto, ends here with no message and
        // no reload.
        if (await dialog.Result is not { Canceled: false, Data: GiftCardDto card }) return;
        Snackbar.Add((card.Type == GiftCardType.Voucher ? $"Bono {card.Code} emitido" : $"Tarjeta {card.Code} emitida") + $" por {PosState.Money(card.InitialAmount)}.", Severity.Success);
        await LoadAsync();
    }

    private async Task DeactivateAsync(GiftCardDto card)
    {
        // A null answer from the confirm box counts as no. A failed void keeps the old list and
        // skips the reload.
        if (await Dialogs.ConfirmAsync("Anular tarjeta", $"¿Anular la tarjeta {card.Code}? Su saldo de {PosState.Money(card.Balance)} ya no se podrá usar.", "Anular", cancelText: "Volver") != true) return;
        try { await Commercial.DeactivateGiftCardAsync(card.Id); }
        catch (ApiException ex) { _error = ex.Message; return; }
        await LoadAsync();
    }
}
