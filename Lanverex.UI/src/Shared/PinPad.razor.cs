/*
 * Collects a numeric PIN by reading and writing the input element through a lazily imported JS
 * module instead of bound state. Submit reads the input, ignores PINs shorter than MinLength,
 * clears the field and hands the PIN to OnSubmit. _focus is a pending focus request, set by
 * AutoFocus, Reset, Focus and a successful submit. The next render consumes it only when the pad
 * is not Busy.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Lanverex.UI.Shared;

public partial class PinPad : ComponentBase, IAsyncDisposable
{
    private static readonly string[] Digits = { "1", "2", "3", "4", "5", "6", "7", "8", "9" };

    /// <summary>
    /// Digit count as last seen by OnInput or written by WriteAsync.
    /// </summary>
    private int _length;
    private ElementReference _input;
    private ElementReference _grid;
    private IJSObjectReference _module;
    private bool _focus;

    [Inject] private IJSRuntime JS { get; set; }

    [Parameter] public int MinLength { get; set; } = 4;
    [Parameter] public int MaxLength { get; set; } = 8;
    [Parameter] public bool AutoFocus { get; set; } = true;
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<string> OnSubmit { get; set; }

    protected override void OnInitialized()
    {
        _focus = AutoFocus;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                var module = await ModuleAsync();
                // Runs on first render only; JS failures, including a lost connection, are
                // swallowed so the pad still renders.
                await module.InvokeVoidAsync("attachPinPad", _grid, _input, MaxLength);
            }
            catch (Exception ex) when (ex is JSException or JSDisconnectedException
                                            or InvalidOperationException or TaskCanceledException) { }
        }

        // While Busy the flag stays set, so focus happens on a later render once Busy is false.
        if (_focus && !Busy)
        {
            _focus = false;

            try { await _input.FocusAsync(); }
            catch (InvalidOperationException) { }
        }
    }

    public void Reset()
    {
        _length = 0;
        _focus = true;
        // WriteAsync sets _length before its first await, so the following render already sees
        // zero.
        _ = ClearInputAsync();
        StateHasChanged();
    }

    private async Task ClearInputAsync()
    {
        try { await WriteAsync(string.Empty); }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException
                                        or TaskCanceledException) { }
    }

    public void Focus()
    {
        _focus = true;
        StateHasChanged();
    }

    private void OnInput(ChangeEventArgs e)
    {
        _length = OnlyDigits(e.Value?.ToString()).Length;
    }

    private async Task Submit()
    {
        if (Busy)
            return;

        // The PIN comes from the element itself, filtered by OnlyDigits.
        var pin = await ReadAsync();

        // A short PIN such as "123" with MinLength 4 is left in the field and nothing is sent.
        if (pin.Length < MinLength)
            return;

        // The field is cleared and refocus requested before the callback runs.
        await WriteAsync(string.Empty);
        _focus = true;
        await OnSubmit.InvokeAsync(pin);
    }

    private async Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key is "Enter" or "NumpadEnter")
            await Submit();
    }

    private string OnlyDigits(string text)
    {
        // "1234567890" with MaxLength 8 becomes "12345678"; letters and non-ASCII digits are
        // dropped.
        var digits = new string((text ?? "").Where(char.IsAsciiDigit).ToArray());

        return digits.Length <= MaxLength ? digits : digits[..MaxLength];
    }

    private async Task<IJSObjectReference> ModuleAsync() =>
        _module ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Lanverex.UI/lanverex.js");

    private async Task<string> ReadAsync()
    {
        var module = await ModuleAsync();
        var value = await module.InvokeAsync<string>("readInput", _input);

        return OnlyDigits(value);
    }

    private async Task WriteAsync(string value)
    {
        _length = value.Length;

        var module = await ModuleAsync();
        await module.InvokeVoidAsync("writeInput", _input, value);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Disposes the module only if it was imported; a disconnected circuit is ignored.
            if (_module is not null)
                await _module.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
    }
}
