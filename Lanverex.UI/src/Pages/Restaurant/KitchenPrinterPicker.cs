/*
 * A Blazor component that turns one stored printer target string into a selection plus, for
 * network targets, editable IP and port fields, and turns edits back into that string.
 * OnParametersSet parses the incoming Value into _choice, _ip, _port, _raw and _missing. Each edit
 * handler updates one of those fields and calls EmitAsync, which rebuilds the string, records it
 * in _emitted and raises ValueChanged. BuildRenderTree draws a select whose item values use the
 * same encoding as _choice, and shows the IP and port fields only while the network option is
 * selected.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>
/// Pick where a kitchen station prints: nothing, one of the printers
/// installed on the server (`win:name`), or a network printer by IP
/// (`tcp:ip:port`).
/// </summary>
public class KitchenPrinterPicker : ComponentBase
{
    // The choice is inferred from the stored target and emitted
    // as one string (`win:Nombre` / `tcp:ip:port` / `""`), so every
    // caller works unchanged.
    private const string None = "";
    private const string Network = "net";
    private const string Other = "other"; // unmanaged target, left untouched
    private string _choice = None;   // "" | "net" | "other" | "win:<name>"
    private string _ip;
    /// <summary>
    /// Default port, applied again by OnParametersSet whenever a tcp target has no port or one that
    /// is not a number.
    /// </summary>
    private int _port = 9100;
    private string _raw;
    private string _missing;   // a win: target the server no longer has
    private string _emitted;   // last emitted — refresh only on foreign changes

    [Parameter] public string Value { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string Label { get; set; } = "Impresora";
    [Parameter] public string NoneText { get; set; } = "No imprimir";
    [Parameter] public IReadOnlyList<string> Printers { get; set; } = [];

    protected override void OnParametersSet()
    {
        // The echo of our own emit — re-parsing it would reset the
        // IP/port fields to their defaults while the operator types.
        if (Value == _emitted && _emitted != null) return;
        // Null and whitespace-only values both count as empty, so " " selects the no-print item.
        var v = Value?.Trim() ?? "";
        _missing = null;
        if (v.Length == 0) { _choice = None; return; }
        // The prefix test ignores case, so "WIN:Caja" is accepted, and v[4..] strips those four
        // characters while keeping the name as written.
        if (v.StartsWith("win:", StringComparison.OrdinalIgnoreCase))
        {
            var name = v[4..];
            _choice = "win:" + name;
            if (!Printers.Contains(name, StringComparer.OrdinalIgnoreCase))
                _missing = name; // not selectable, but never silently erased
            else
                _choice = "win:" + Printers.First(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase));
        }
        else if (v.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
        {
            _choice = Network;
            var hp = v[4..];
            var i = hp.LastIndexOf(':');
            _ip = i > 0 ? hp[..i] : hp;
            _port = i > 0 && int.TryParse(hp[(i + 1)..], out var p) ? p : 9100;
        }
        else { _choice = Other; _raw = v; }
    }

    /// <summary>
    /// Each handler stores one field and emits at once, so choosing the network option before an IP
    /// is typed emits "tcp:".
    /// </summary>
    private Task OnChoiceAsync(string choice) { _choice = choice; return EmitAsync(); }
    private Task OnIpAsync(string ip) { _ip = ip?.Trim(); return EmitAsync(); }
    private Task OnPortAsync(int port) { _port = port; return EmitAsync(); }

    private Task EmitAsync()
    {
        var v = _choice switch
        {
            None => "",
            Network => string.IsNullOrWhiteSpace(_ip) ? "tcp:" : $"tcp:{_ip}:{_port}",
            Other => _raw ?? "",
            _ => _choice // win:<name>
        };
        // Stored before invoking so that, when the parent passes this same value back,
        // OnParametersSet returns early.
        _emitted = v;
        // An empty result reaches the parent as null, not "".
        return ValueChanged.InvokeAsync(v.Length == 0 ? null : v);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, one per source position, as Blazor's render-tree
        // diffing expects.
        builder.OpenComponent<MudSelect<string>>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "Margin", Margin.Dense);
        builder.AddComponentParameter(3, "Value", _choice);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, OnChoiceAsync));
        builder.AddComponentParameter(5, "Label", Label);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(items =>
        {
            items.OpenComponent<MudSelectItem<string>>(7);
            items.AddComponentParameter(8, "Value", None);
            items.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, NoneText)));
            items.CloseComponent();

            foreach (var p in Printers)
            {
                items.OpenComponent<MudSelectItem<string>>(11);
                // Item values carry the "win:" prefix so they compare equal to _choice. Names
                // beginning with two backslashes get a shared-printer label.
                items.AddComponentParameter(12, "Value", "win:" + p);
                items.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(14, p.StartsWith(@"\\") ? p + " (compartida en red)" : p)));
                items.CloseComponent();
            }

            // Copied to a local so the fragment uses this render's value. The extra item lets a
            // stored but uninstalled printer stay selected.
            var missing = _missing;
            if (missing != null)
            {
                items.OpenComponent<MudSelectItem<string>>(15);
                items.AddComponentParameter(16, "Value", "win:" + missing);
                items.AddAttribute(17, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(18, missing);
                    text.AddMarkupContent(19, " (no está instalada en el servidor)");
                }));
                items.CloseComponent();
            }

            items.OpenComponent<MudSelectItem<string>>(20);
            items.AddComponentParameter(21, "Value", Network);
            items.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(23, "Impresora de red (por IP)")));
            items.CloseComponent();

            // This item is offered only while the current value is already an unmanaged one, so it
            // can stay selected but cannot be picked otherwise.
            if (_choice == Other)
            {
                items.OpenComponent<MudSelectItem<string>>(24);
                items.AddComponentParameter(25, "Value", Other);
                items.AddAttribute(26, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(27, "Otro destino: ");
                    text.AddContent(28, _raw);
                }));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // The IP field emits on each keystroke because Immediate is set, and the port field limits
        // input to 1–65535.
        if (_choice == Network)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "d-flex gap-2 mt-2");

            builder.OpenComponent<MudTextField<string>>(31);
            builder.AddComponentParameter(32, "Variant", Variant.Outlined);
            builder.AddComponentParameter(33, "Margin", Margin.Dense);
            builder.AddComponentParameter(34, "Value", _ip);
            builder.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<string>(this, OnIpAsync));
            builder.AddComponentParameter(36, "Label", "IP de la impresora");
            builder.AddComponentParameter(37, "Required", true);
            builder.AddComponentParameter(38, "Placeholder", "192.168.1.50");
            builder.AddComponentParameter(39, "Immediate", true);
            builder.CloseComponent();

            builder.AddMarkupContent(40, "\n        ");

            builder.OpenComponent<MudNumericField<int>>(41);
            builder.AddComponentParameter(42, "Variant", Variant.Outlined);
            builder.AddComponentParameter(43, "Margin", Margin.Dense);
            builder.AddComponentParameter(44, "Value", _port);
            builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<int>(this, OnPortAsync));
            builder.AddComponentParameter(46, "Label", "Puerto");
            builder.AddComponentParameter(47, "Min", 1);
            builder.AddComponentParameter(48, "Max", 65535);
            builder.AddComponentParameter(49, "HideSpinButtons", true);
            builder.AddComponentParameter(50, "Style", "max-width:110px");
            builder.CloseComponent();

            builder.CloseElement();
        }
    }
}
