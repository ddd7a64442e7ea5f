using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Restaurant;

public partial class OpenOrderDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public Guid? TableId { get; set; }
    // Mesa reservada con nombre de cuenta sellado;
    // llega precargado y bloqueado.
    [Parameter] public string? ReservationName { get; set; }
    // La cuenta se abre en nombre de esa reserva (libera la mesa).
    [Parameter] public Guid? ReservationId { get; set; }
    // El camarero sabe que está reservada a otro y abre igual.
    [Parameter] public bool IgnoreReservation { get; set; }
    // Personas de la reserva, para precargar; las ajusta igualmente.
    [Parameter] public int? ReservationGuests { get; set; }
    // Mesa libre: pregunta cuántas personas hay (aforo de la mesa por
    // defecto) antes de abrir.
    [Parameter] public bool AskGuests { get; set; }
    [Parameter] public int Seats { get; set; } = 4;
    // El camarero cuyo PIN acaba de confirmarse. Si llega, la cuenta
    // viaja lista y la pantalla no le vuelve a pedir el código.
    [Parameter] public Guid? WaiterId { get; set; }
    [Parameter] public string? WaiterPin { get; set; }
    [Inject] private IRestaurantClient Rest { get; set; } = null!;
    // Sin mesa: por el mostrador o por encargo de cocina.
    [Parameter] public OrderKind Kind { get; set; } = OrderKind.Counter;

    private OrderKind _kind = OrderKind.Counter;
    private string? _tabName;
    // Datos de reparto que acompañan la dirección en el pedido: el
    // teléfono para el número de entrega y la referencia de destino.
    private string? _phone;
    private string? _address;
    private string? _reference;
    // Hora comprometida; opcional. NUNCA precargada.
    private TimeSpan? _promised;
    private string? _error;
    private bool _busy;
    private ElementReference _guestsBox;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Tecleas en cuanto se abre: con mesa, el foco cae en el
        // contador de personas.
        if (firstRender && AskGuests)
            if (TableId is not null)
                try { await _guestsBox.FocusAsync(); } catch (InvalidOperationException) { }
    }

    // Escribir el número o usar las flechas: el aforo se maneja con el
    // mismo oído-y-dedos que el resto de la pantalla.
    private void GuestKey(KeyboardEventArgs e)
    {
        // A single key 1–9 replaces the count outright, so a two-digit number can't be typed; "0"
        // is ignored so the count never falls below 1.
        if (e.Key.Length == 1 && char.IsAsciiDigit(e.Key[0]) && e.Key != "0")
            _guests = e.Key[0] - '0';
        else if (e.Key is "ArrowUp" or "ArrowRight" or "+")
            _guests = Math.Min(200, _guests + 1);
        else if (e.Key is "ArrowDown" or "ArrowLeft" or "-")
            _guests = Math.Max(1, _guests - 1);
    }

    private int _guests = 2;

    protected override void OnInitialized()
    {
        // Personas precargadas para que la primera tecla lo cambie, no
        // para que la confirmes: de la reserva si trae; si no, para dos
        // (o lo que quepa en una mesa pequeña).
        _guests = AskGuests
            ? Math.Min(200, (ReservationGuests is { } g and > 0) ? g : Math.Min(2, Math.Max(1, Seats)))
            : 1;
        // La reserva precarga el nombre de la cuenta (bloqueado).
        // Con mesa es sala; sin mesa, el tipo que se pide.
        _tabName = ReservationName;
        // With a table the kind is always DiningRoom, whatever Kind says; the request then sends a
        // null kind.
        _kind = TableId is null ? Kind : OrderKind.Table;
    }

    private async Task OpenAsync()
    {
        // The name is required only without a table; a table may open with no name.
        if (TableId is null && string.IsNullOrWhiteSpace(_tabName))
        {
            _error = "Indique a nombre de quién es la cuenta.";
            return;
        }
        // A domicilio queremos al menos con quién hablar y a dónde ir.
        if (_kind == OrderKind.Delivery && (
                string.IsNullOrWhiteSpace(_phone) || string.IsNullOrWhiteSpace(_address)))
        {
            _error = "Para el domicilio indique teléfono y dirección.";
            return;
        }
        _busy = true;
        try
        {
            // La hora prometida es de hoy; si quedó más de una hora
            // atrás, es de mañana.
            var encargo = TableId is null
                && _kind is OrderKind.Takeout or OrderKind.Delivery;
            DateTime? prometida = null;
            if (encargo && _promised is { } ts)
            {
                var cuando = DateTime.Today.Add(ts);
                // Example: at 23:50, picking 00:30 gives today's 00:30, over an hour back, so it
                // moves to tomorrow; picking 23:10 stays today. The result is then sent as UTC.
                if (cuando < DateTime.Now.AddHours(-1)) cuando = cuando.AddDays(1);
                prometida = cuando.ToUniversalTime();
            }
            var request = new OpenOrderRequest(
                TableId, _tabName,
                encargo ? 1 : _guests,   // encargo: uno
                WaiterId,
                TableId is null ? _kind : null,
                encargo
                    ? new DeliveryInput(_phone, _address, _reference, prometida)
                    : null,
                ReservationId, IgnoreReservation,
                WaiterPin);
            // Closes only once the order is opened; an ApiException keeps the dialog open showing
            // its message, and the finally re-enables the button either way.
            MudDialog.Close(DialogResult.Ok(await Rest.OpenOrderAsync(request)));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
