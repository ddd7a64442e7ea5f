/*
 * Lets the cashier park the current sale and pick a parked one back up. After the first render,
 * the panel loads the parked list through IPosClient.GetHeldAsync into _held. That field drives
 * three list states: skeleton rows while it is null, an empty message when it has zero items, and
 * one clickable row per draft otherwise. Parking goes through State.HoldAsync with the optional
 * label, and resuming goes through State.ResumeAsync with the draft's Id. In both cases
 * State.Close runs only when the call returns true.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.Contracts;

namespace Lanverex.UI.Pos;

/// <summary>Aparcar la venta y retomar las aparcadas.</summary>
public class HeldPanel : ComponentBase
{
    /// <summary>
    /// Free text of up to 80 characters, bound on each keystroke; it may be left empty when
    /// parking.
    /// </summary>
    private string _label = string.Empty;
    private IReadOnlyList<HeldDraftDto>? _held;

    [Inject] private IPosClient Pos { get; set; } = default!;
    [Inject] private PosJs Js { get; set; } = default!;
    [Inject] private PosState State { get; set; } = default!;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        // The #pos-hold input is rendered only when the current draft has lines.
        await Js.FocusAsync("#pos-hold");
        // On an API error the message goes to State.Error and _held becomes an empty list, so the
        // panel shows the empty message instead of staying on skeleton rows.
        try { _held = await Pos.GetHeldAsync(); }
        catch (ApiException ex) { State.Error = ex.Message; _held = Array.Empty<HeldDraftDto>(); }
        // Needed because changes made in OnAfterRenderAsync do not trigger a re-render on their
        // own; without it the loaded list would not appear until some other event.
        StateHasChanged();
    }

    private async Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await HoldAsync();
    }

    private async Task HoldAsync()
    {
        if (await State.HoldAsync(_label)) State.Close();
    }

    private async Task ResumeAsync(Guid id)
    {
        if (await State.ResumeAsync(id)) State.Close();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosModal>(0);
        builder.AddComponentParameter(1, "Title", "Ventas en espera");
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, State.Close));
        builder.AddComponentParameter(3, "Wide", true);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(body =>
        {
            // Offers parking only when there is a draft with at least one line; with a null or
            // empty draft, only the list is shown.
            if (State.Draft is { Lines: { Count: > 0 } })
            {
                body.OpenElement(5, "div");
                body.AddAttribute(6, "class", "pay-box");
                body.OpenElement(7, "div");
                body.AddAttribute(8, "class", "pay-box-title");
                body.AddContent(9, "Poner en espera la venta actual (");
                body.AddContent(10, PosState.Money(State.Draft.Total));
                body.AddContent(11, ")");
                body.CloseElement();
                body.AddMarkupContent(12, "\r\n                ");
                body.OpenElement(13, "div");
                body.AddAttribute(14, "class", "pay-row");
                body.OpenElement(15, "input");
                body.AddAttribute(16, "id", "pos-hold");
                body.AddAttribute(17, "class", "nx-no-enter pos-input");
                body.AddAttribute(18, "placeholder", "Etiqueta opcional: «señora del abrigo rojo»");
                body.AddAttribute(19, "maxlength", "80");
                body.AddAttribute(20, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
                body.AddAttribute(21, "value", BindConverter.FormatValue(_label));
                body.AddAttribute(22, "oninput", EventCallback.Factory.CreateBinder(this, value => _label = value, _label));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.AddMarkupContent(23, "\r\n                    ");
                body.OpenElement(24, "button");
                body.AddAttribute(25, "type", "button");
                body.AddAttribute(26, "class", "pos-primary");
                body.AddAttribute(27, "disabled", State.Busy);
                body.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HoldAsync));
                body.AddContent(29, "Poner en espera ");
                body.AddMarkupContent(30, "<kbd>Enter</kbd>");
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
            }

            body.AddMarkupContent(31, "<div class=\"pos-section-title\">Recuperar</div>\r\n        ");
            body.OpenElement(32, "ul");
            body.AddAttribute(33, "class", "pos-pick");
            if (_held is null)
            {
                // Three fixed placeholder rows stand in for the list while the first load is
                // pending; reusing the same sequence numbers inside the loop is valid because each
                // iteration renders the same structure.
                for (var i = 0; i < 3; i++)
                {
                    body.OpenElement(34, "li");
                    body.OpenComponent<MudBlazor.MudSkeleton>(35);
                    body.AddComponentParameter(36, "Width", "50%");
                    body.CloseComponent();
                    body.OpenComponent<MudBlazor.MudSkeleton>(37);
                    body.AddComponentParameter(38, "Width", "25%");
                    body.CloseComponent();
                    body.CloseElement();
                }
            }
            else if (_held.Count == 0)
            {
                body.AddMarkupContent(39, "<li class=\"empty\">No hay ventas en espera.</li>");
            }
            else
            {
                foreach (var held in _held)
                {
                    body.OpenElement(40, "li");
                    // The lambda captures the loop's held, and each foreach iteration has its own
                    // variable, so every row resumes its own draft Id.
                    body.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResumeAsync(held.Id)));
                    body.OpenElement(42, "strong");
                    // Shows the hold label when it is non-null and otherwise the customer name; an
                    // empty string label does not fall back.
                    body.AddContent(43, held.HoldLabel ?? held.CustomerName);
                    body.CloseElement();
                    body.AddMarkupContent(44, "\r\n                        ");
                    body.OpenElement(45, "span");
                    body.AddContent(46, held.Lines);
                    body.AddMarkupContent(47, " líneas · ");
                    body.AddContent(48, held.User);
                    body.AddMarkupContent(49, " · ");
                    // UpdatedUtc is converted through BusinessTime.ToBusinessTime before
                    // formatting, so the hour shown comes from that conversion rather than raw
                    // UTC.
                    body.AddContent(50, BusinessTime.ToBusinessTime(held.UpdatedUtc).ToString("HH:mm"));
                    body.CloseElement();
                    body.AddMarkupContent(51, "\r\n                        ");
                    body.OpenElement(52, "span");
                    body.AddAttribute(53, "class", "price");
                    body.AddContent(54, PosState.Money(held.Total));
                    body.CloseElement();
                    body.CloseElement();
                }
            }
            body.CloseElement();
        }));
        builder.CloseComponent();
    }
}
