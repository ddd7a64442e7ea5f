/*
 * Creates or edits a reservation in a dialog. On start it loads the table list and, when a
 * reservation is given, fills the fields from it, turning its UTC start into business time.
 * SaveAsync checks the fields, joins day and time, converts the result back to UTC, saves it, and
 * closes the dialog with the saved reservation.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Restaurant;

public partial class ReservationDialog : ComponentBase
{
    // Día y hora viajan en hora de negocio (BusinessTime): un control horario,
    // no un instante. Se guardan convertidos a UTC.
    [Parameter] public DateTime Date { get; set; } = DateTime.Today;
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter] public ReservationDto? Reservation { get; set; }
    [Inject] private IRestaurantClient Rest { get; set; } = default!;

    private string? _name, _phone, _notes, _error;
    private int _guests = 2;
    private DateTime? _day;
    private TimeSpan? _time = new(20, 0, 0);
    private Guid? _table;
    private IReadOnlyList<TableDto> _tables = Array.Empty<TableDto>();

    protected override async Task OnInitializedAsync()
    {
        _day = Date;
        // If the tables fail to load, the error is ignored and the list stays empty.
        try { _tables = await Rest.GetTablesAsync(); } catch (ApiException) { }

        var reservation = Reservation;
        if (reservation is null) return;
        var local = BusinessTime.ToBusinessTime(reservation.StartUtc);
        _name = reservation.Name;
        _phone = reservation.Phone;
        _guests = reservation.Guests;
        _day = local.Date;
        _time = local.TimeOfDay;
        _table = reservation.TableId;
        _notes = reservation.Notes;
    }

    private async Task SaveAsync()
    {
        // The first failing check sets the message. Null means the form is valid.
        _error = string.IsNullOrWhiteSpace(_name) ? "Indique a nombre de quién es la reserva."
               : string.IsNullOrWhiteSpace(_phone) ? "Indique el teléfono de contacto del cliente."
               : _table is null ? "Elija la mesa de la reserva." : null;
        if (_error is not null) return;
        // A missing day falls back to today, and a missing time to midnight.
        var local = (_day ?? DateTime.Today).Date + (_time ?? TimeSpan.Zero);
        var startUtc = BusinessToUtc(local);
        try
        {
            var saved = await Rest.SaveReservationAsync(Reservation?.Id,
                new SaveReservationRequest(_name!, _phone, _guests, startUtc, _table, _notes));
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Takes the wall time as a UTC guess, then twice shifts it by how far its business-time view
    /// misses the wall time. With a +2h offset, 20:00 first shows 22:00, so the guess moves to
    /// 18:00 UTC. The second pass then adds nothing.
    /// </summary>
    private static DateTime BusinessToUtc(DateTime wall)
    {
        var utc = DateTime.SpecifyKind(wall, DateTimeKind.Utc);
        for (var i = 0; i < 2; i++)
        {
            var shown = BusinessTime.ToBusinessTime(utc);
            utc += wall - (shown.Date + shown.TimeOfDay);
        }
        return utc;
    }
}
