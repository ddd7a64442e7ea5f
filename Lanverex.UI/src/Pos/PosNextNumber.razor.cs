/*
 * Shows the number the next sale will take on the current register, with a label for the kind of
 * document. It subscribes to the shared PosState's Changed event on init and unsubscribes in
 * Dispose. On each change it asks IPosClient for a peek at the number, but only when the register,
 * DIAN flag, invoice flag, last sale or draft differ from the last fetch. Nothing renders while no
 * number is known.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.Contracts;
namespace Lanverex.UI.Pos;

/// <summary>Next Pos number</summary>
public class PosNextNumber : ComponentBase, IDisposable
{
    [Inject] IPosClient Pos { get; set; } = default!;
    [Inject] PosState State { get; set; } = default!;

    string? _number;
    string _kind = "Factura POS";
    (Guid? Register, bool Dian, bool AsInvoice, Guid? LastSale, Guid? Draft) _loaded;

    protected override async Task OnInitializedAsync()
    {
        State.Changed += OnChanged;
        await RefreshAsync();
    }

    /// <summary>
    /// InvokeAsync runs the refresh on the renderer's context, and it re-renders only when
    /// RefreshAsync actually fetched.
    /// </summary>
    void OnChanged() => InvokeAsync(async () =>
    {
        if (await RefreshAsync()) StateHasChanged();
    });

    async Task<bool> RefreshAsync()
    {
        var key = (State.Register?.Id, State.SendToDian, State.AsInvoice, State.LastSale?.Id,
            State.Draft?.Id);
        // Tuple equality compares all five parts; with no register selected, nothing is fetched
        // and the previous number stays.
        if (key == _loaded || State.Register is null) return false;
        // Stored before the await, so a Changed event raised while the request is pending with the
        // same key returns early instead of fetching again.
        _loaded = key;
        // SendToDian false gives "Factura POS"; true with AsInvoice gives "Factura electrónica";
        // true without it gives "Factura POS electrónica".
        _kind = !State.SendToDian ? "Factura POS"
            : State.AsInvoice ? "Factura electrónica" : "Factura POS electrónica";
        // An ApiException clears the number, which hides the element; true is still returned so
        // that cleared state gets rendered.
        try
        {
            var next = await Pos.PeekSaleNumberAsync(State.Register.Id,
                State.SendToDian, State.AsInvoice);
            _number = next.Number;
        }
        catch (ApiException) { _number = null; }
        return true;
    }

    public void Dispose() => State.Changed -= OnChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var number = _number;
        if (string.IsNullOrEmpty(number)) return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pos-next-number");
        builder.AddAttribute(2, "title", "Número que tomará la venta al cobrarla");
        builder.OpenElement(3, "span");
        builder.AddContent(4, _kind);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n        ");
        builder.OpenElement(6, "strong");
        builder.AddMarkupContent(7, "N.º ");
        builder.AddContent(8, number);
        builder.CloseElement();
        builder.CloseElement();
    }
}
