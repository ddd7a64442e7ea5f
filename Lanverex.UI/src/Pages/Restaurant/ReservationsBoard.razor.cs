using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>
/// Reservations agenda for a day. It does not open or pay anything; the sales opened
/// under each reservation are shown in the Cuenta cell.
/// </summary>
public partial class ReservationsBoard
{
    private DateTime? _date = DateTime.Today;
    private IReadOnlyList<ReservationDto> _items = Array.Empty<ReservationDto>();

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private Contracts.IPosClient Pos { get; set; } = null!;
    [Inject] private IRestaurantClient Rest { get; set; } = null!;

    [Parameter] public EventCallback OnChanged { get; set; }

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    private async Task DateChanged(DateTime? date)
    {
        // Clearing the picker resets it to today, so a day is always loaded.
        _date = date ?? DateTime.Today;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _items = await Rest.GetReservationsAsync(DateOnly.FromDateTime(_date ?? DateTime.Today));
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    private async Task EditAsync(ReservationDto? reservation)
    {
        // A reservation with a single sale opens that sale; a new reservation or one
        // with several sales is edited in the dialog.
        if (reservation is { Sales: { Count: 1 } sales })
        {
            // Checked before the status rule below, so a reservation with one sale opens that sale
            // whatever its status.
            await OpenSaleAsync(sales[0]);
            return;
        }
        // Only pending reservations are edited in the dialog.
        if (reservation is not null && reservation.Status != ReservationStatus.Pending) return;
        // A new reservation is given the day shown on the board; its Reservation parameter is
        // null.
        var r = await Dialogs.ShowAsync<ReservationDialog>(
            reservation is null ? "Nueva reserva" : $"Reserva de {reservation.Name}",
            new DialogParameters<ReservationDialog>
            {
                { x => x.Reservation, reservation },
                { x => x.Date, _date ?? DateTime.Today }
            },
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        // Only a confirmed dialog reloads the list and notifies the parent; a cancelled one
        // changes neither.
        if (await r.Result is { Canceled: false }) await ChangedAsync();
    }

    private async Task ChangedAsync()
    {
        // The board reloads its own list before raising OnChanged to the parent.
        await LoadAsync();
        await OnChanged.InvokeAsync();
    }

    /// <summary>Shows a sale of a reservation's account without leaving the reservations screen.</summary>
    private async Task OpenSaleAsync(ReservationSaleDto s)
    {
        try
        {
            var sale = await Pos.GetSaleAsync(s.Id);
            // The title uses the electronic number and falls back to the internal number when it
            // is null.
            await Dialogs.ShowAsync<Pages.Reports.SaleDetailDialog>(
                sale.ElectronicNumber ?? sale.Number,
                new DialogParameters<Pages.Reports.SaleDetailDialog> { { x => x.Sale, sale } },
                new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    private async Task SetAsync(ReservationDto r, int status)
    {
        try
        {
            await Rest.SetReservationStatusAsync(r.Id, status);
            await ChangedAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Warning);
        }
    }

    /// <summary>
    /// Any code other than the three listed reads as pending; StatusColor uses the same fallback.
    /// </summary>
    private static string StatusLabel(int s) => s switch
    {
        ReservationStatus.Consumed => "Consumida",
        ReservationStatus.Cancelled => "Cancelada",
        ReservationStatus.NoShow => "No llegó",
        _ => "Pendiente"
    };

    private static MudBlazor.Color StatusColor(int s) => s switch
    {
        ReservationStatus.Consumed => MudBlazor.Color.Success,
        ReservationStatus.Cancelled => MudBlazor.Color.Default,
        ReservationStatus.NoShow => MudBlazor.Color.Error,
        _ => MudBlazor.Color.Info
    };

    /// <summary>The status codes <see cref="ReservationDto.Status"/> carries (the Domain's
    /// ReservationStatus; a seated reservation reads as consumed).</summary>
    private static class ReservationStatus
    {
        public const int Pending = (int)Domain.Restaurant.ReservationStatus.Pending;
        public const int Consumed = (int)Domain.Restaurant.ReservationStatus.Seated;
        public const int Cancelled = (int)Domain.Restaurant.ReservationStatus.Cancelled;
        public const int NoShow = (int)Domain.Restaurant.ReservationStatus.NoShow;
    }
}
