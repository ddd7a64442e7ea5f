/*
 * Shows a modal of the scale tickets still to be charged, where the cashier loads one into the
 * sale by scanning or typing its number or by clicking its row, and voids a pending one with two
 * clicks. After the first render it focuses the number field, fetches the list, and starts a
 * background loop that refetches every three seconds until Dispose cancels `_life`. Both ways of
 * loading go through `State.LoadScaleTicketAsync`, and a success closes the modal through
 * `State.Close`. Failures from the scale client are written to `State.Error`.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pos;

/// <summary>
/// Tiquetes de la balanza: los pesajes que la balanza deja por cobrar.
/// Se carga el tiquete (se trae su lectura como una línea a granel); también
/// se anula, el cliente lo deja por no llevarse la mercancía, y ya no se cobra.
/// Se actualiza solo mientras está abierto.
/// </summary>
public class ScaleTicketsPanel : ComponentBase, IDisposable
{
    [Inject] private ILabelScaleClient Scales { get; set; } = null!;
    [Inject] private PosJs Js { get; set; } = null!;
    [Inject] private PosState State { get; set; } = null!;

    private string _number = string.Empty;
    private IReadOnlyList<ScaleTicketDto>? _tickets;
    /// <summary>
    /// Id of the ticket whose void button was clicked once. A second click on that same ticket
    /// voids it, and clicking another ticket's button moves the pending confirmation to that
    /// ticket.
    /// </summary>
    private Guid? _confirmVoid;
    /// <summary>
    /// Cancelled in Dispose to end the periodic refresh loop started after the first render.
    /// </summary>
    private readonly CancellationTokenSource _life = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosModal>(0);
        builder.AddComponentParameter(1, "Title", "Tiquetes de la balanza");
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, State.Close));
        builder.AddComponentParameter(3, "Wide", true);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    /// <summary>El campo del número con su botón y la lista de los tiquetes por cobrar.</summary>
    private void RenderBody(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pay-box");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "pay-row");

        b.OpenElement(4, "input");
        b.AddAttribute(5, "id", "pos-scale-ticket");
        b.AddAttribute(6, "class", "nx-no-enter pos-input");
        b.AddAttribute(7, "placeholder", "Escanee o digite el número del tiquete");
        b.AddAttribute(8, "maxlength", "40");
        b.AddAttribute(9, "inputmode", "numeric");
        // Enter runs the same load as the button, so a scanner that ends its input with Enter
        // loads the ticket with no click.
        b.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        b.AddAttribute(11, "value", BindConverter.FormatValue(_number));
        b.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, value => _number = value, _number));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.AddMarkupContent(13, " ");

        b.OpenElement(14, "button");
        b.AddAttribute(15, "type", "button");
        b.AddAttribute(16, "class", "pos-primary");
        // The button stays disabled while the shared state is busy or the field holds only
        // whitespace.
        b.AddAttribute(17, "disabled", State.Busy || string.IsNullOrWhiteSpace(_number));
        b.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadByNumberAsync));
        b.AddContent(19, "Cargar ");
        b.AddMarkupContent(20, "<kbd>Enter</kbd>");
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(21, "<div class=\"pos-section-title\">Por cobrar</div>");
        b.OpenElement(22, "ul");
        b.AddAttribute(23, "class", "pos-pick");
        // Null means the first fetch has not finished, so three skeleton rows are shown. A failed
        // fetch sets an empty array instead, which shows the empty message rather than the
        // skeletons.
        if (_tickets is null)
        {
            for (var i = 0; i < 3; i++)
            {
                b.OpenElement(24, "li");
                b.OpenComponent<MudSkeleton>(25);
                b.AddComponentParameter(26, "Width", "50%");
                b.CloseComponent();
                b.OpenComponent<MudSkeleton>(27);
                b.AddComponentParameter(28, "Width", "25%");
                b.CloseComponent();
                b.CloseElement();
            }
        }
        else if (_tickets.Count == 0)
        {
            b.AddMarkupContent(29, "<li class=\"empty\">No hay tiquetes de la balanza por cobrar.</li>");
        }
        else
        {
            foreach (var t in _tickets)
                RenderTicket(b, t);
        }
        b.CloseElement();
    }

    /// <summary>Un tiquete de la lista: se carga con un clic; el pendiente se puede anular.</summary>
    private void RenderTicket(RenderTreeBuilder b, ScaleTicketDto t)
    {
        // A ticket already in a cart is still listed but muted, and clicking its row still calls
        // LoadAsync.
        var loaded = t.State == ScaleTicketState.InCart;
        var confirming = _confirmVoid == t.Id;

        b.OpenElement(0, "li");
        b.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadAsync(t)));
        b.AddAttribute(2, "class", loaded ? "muted" : "");

        b.OpenElement(3, "strong");
        b.AddContent(4, "Tiquete ");
        // Leading zeros are dropped for display, so "000123" shows as "Tiquete 123".
        b.AddContent(5, t.Number.TrimStart('0'));
        b.CloseElement();
        b.AddMarkupContent(6, " ");

        b.OpenElement(7, "span");
        b.AddContent(8, BusinessTime.ToBusinessTime(t.SaleUtc).ToString("dd/MM HH:mm"));
        b.AddMarkupContent(9, " · ");
        b.AddContent(10, t.ScaleName);
        b.AddMarkupContent(11, " · ");
        b.AddContent(12, string.Join(", ", t.Lines.Select(Describe)));
        if (loaded)
            b.AddMarkupContent(13, "<em> · cargado en una venta</em>");
        if (t.Warnings is not null)
        {
            b.OpenElement(14, "em");
            b.AddMarkupContent(15, " · ");
            b.AddContent(16, t.Warnings);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(17, " ");

        b.OpenElement(18, "span");
        b.AddAttribute(19, "class", "price");
        b.AddContent(20, PosState.Money(t.Total));
        b.CloseElement();

        // Only pending tickets get a void button, so a loaded ticket cannot be voided from here.
        if (t.State == ScaleTicketState.Pending)
        {
            b.OpenElement(21, "button");
            b.AddAttribute(22, "type", "button");
            b.AddAttribute(23, "class", "pos-void " + (confirming ? "confirm" : ""));
            b.AddAttribute(24, "title", "Anular el tiquete (el cliente no lo llevó)");
            b.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VoidAsync(t)));
            // Stopping propagation keeps the void click from also reaching the row's onclick,
            // which would load the ticket.
            b.AddEventStopPropagationAttribute(26, "onclick", true);
            b.AddContent(27, confirming ? "Sí, anular" : "Anular");
            b.CloseElement();
        }

        b.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus, the first fetch and the timer loop are set up once; later renders skip all of
        // them.
        if (!firstRender) return;
        // La cajera teclea el número del tiquete con el lector (o a mano)
        // y pulsa Enter: se carga solo.
        await Js.FocusAsync("#pos-scale-ticket");
        await RefreshAsync();
        // The loop runs fire-and-forget. InvokeAsync runs each refresh on the component's
        // dispatcher, and the cancellation from Dispose ends WaitForNextTickAsync with an
        // OperationCanceledException, which is swallowed.
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
            try
            {
                while (await timer.WaitForNextTickAsync(_life.Token))
                    await InvokeAsync(RefreshAsync);
            }
            catch (OperationCanceledException) { }
        });
    }

    private async Task RefreshAsync()
    {
        // An ApiException sets the shared error and empties the list; other exceptions are not
        // caught here.
        try { _tickets = await Scales.GetPendingScaleTicketsAsync(); }
        catch (ApiException ex) { State.Error = ex.Message; _tickets = Array.Empty<ScaleTicketDto>(); }
        StateHasChanged();
    }

    public void Dispose()
    {
        // Cancelling before disposing stops the loop waiting on the token.
        _life.Cancel();
        _life.Dispose();
    }

    /// <summary>Lo que la línea vendrá a ser en la venta: un PLU en ceros es sólo
    /// un importe; si no, el peso en kg o las unidades.</summary>
    private static string Describe(ScaleTicketLineDto l)
    {
        // A PLU made only of zeros is an amount-only line: the name plus the money, for example
        // "0000" with amount 5. Such a PLU trims to an empty string, so the "PLU" fallback below
        // never applies to it.
        if (l.Plu.TrimStart('0').Length == 0) return $"{l.ProductName} {PosState.Money(l.Amount)}";
        var name = l.ProductName ?? "PLU " + l.Plu.TrimStart('0');
        // The unit count is WeightKg when positive, otherwise Amount / UnitPrice when the price is
        // positive, otherwise 1. For example, weight 0, amount 6 and price 2 give "3 und". The
        // 0.### format keeps at most three decimals.
        var what = l.ByUnit
            ? $"{(l.WeightKg > 0 ? l.WeightKg : (l.UnitPrice > 0 ? l.Amount / l.UnitPrice : 1)):0.###} und"
            : $"{l.WeightKg:0.###} kg";
        return $"{name} {what}";
    }

    private Task OnKey(KeyboardEventArgs e)
        => e.Key == "Enter" ? LoadByNumberAsync() : Task.CompletedTask;

    private async Task LoadByNumberAsync()
    {
        if (string.IsNullOrWhiteSpace(_number)) return;
        // The request passes the number with no id. On success the modal closes.
        if (await State.LoadScaleTicketAsync(Scales, new LoadScaleTicketRequest(null, _number)))
            State.Close();
        else
        {
            // Clearing and refocusing the field lets the cashier scan the next ticket at once.
            _number = string.Empty;  // No: número vacío, para seguir escaneando.
            await Js.FocusAsync("#pos-scale-ticket");
        }
    }

    private async Task LoadAsync(ScaleTicketDto t)
    {
        var id = t.Id;
        // Loads by the ticket's id with no number, closing the modal on success.
        if (await State.LoadScaleTicketAsync(Scales, new LoadScaleTicketRequest(id, null))) State.Close();
    }

    private async Task VoidAsync(ScaleTicketDto t)
    {
        // "Anular" → confirmar con un segundo clic.
        if (_confirmVoid != t.Id) { _confirmVoid = t.Id; return; }
        _confirmVoid = null;
        try { await Scales.VoidScaleTicketAsync(t.Id); State.Error = null; }
        catch (ApiException ex) { State.Error = ex.Message; }
        // The list is refetched after any void attempt, successful or not.
        await RefreshAsync();
    }
}
