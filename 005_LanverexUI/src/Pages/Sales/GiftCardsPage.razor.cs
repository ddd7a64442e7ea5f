using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Sales;

/// <summary>El maestro de tarjetas regalo (<c>gift-cards</c>): saldo, vigencia y anulación.</summary>
[RequirePermission("giftcards.manage")]
[Route("/ventas/tarjetas")]
public partial class GiftCardsPage
{
    [Inject] private ICommercialClient Commercial { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;

    private string? _search;
    private IReadOnlyList<GiftCardDto> _cards = [];
    private bool _busy;
    private string? _error;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _busy = true;
        _error = null;
        try { _cards = await Commercial.GetGiftCardsAsync(string.IsNullOrWhiteSpace(_search) ? null : _search.Trim()); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task DeactivateAsync(GiftCardDto card)
    {
        if (await Dialogs.ConfirmAsync("Anular tarjeta", $"¿Anular la tarjeta {card.Code}? Su saldo de {PosState.Money(card.Balance)} ya no se podrá usar.", "Anular", cancelText: "Volver") != true) return;
        try { await Commercial.DeactivateGiftCardAsync(card.Id); }
        catch (ApiException ex) { _error = ex.Message; return; }
        await LoadAsync();
    }
}
