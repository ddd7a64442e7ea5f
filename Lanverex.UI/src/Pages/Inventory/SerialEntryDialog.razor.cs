/*
 * Collects the serial numbers or IMEIs for one received product line, up to a working quantity
 * that the user can edit in the same dialog. OnInitialized copies the Quantity and Initial
 * parameters into private state (_quantity, _serials). From then on only the quantity handler,
 * AddAsync and the row and clear buttons change that state. BuildRenderTree and its fragments
 * redraw the fields, warning, list and footer from those fields on each render. Saving closes the
 * cascaded dialog with a SerialEntryResult that holds the edited quantity and a copy of the list;
 * cancelling returns no result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// Dialogo para capturar, escaneando o a mano, las series o IMEI de un producto que llegan en una recepcion.
/// </summary>
public class SerialEntryDialog : ComponentBase
{
    /// <summary>
    /// SVG path markup strings passed straight to the MudBlazor icon parameters AdornmentIcon, Icon
    /// and StartIcon below.
    /// </summary>
    private const string ReturnIcon = "<path d=\"M19 8v3H5.83l2.88-2.88c.39-.39.39-1.02 0-1.41-.39-.39-1.02-.39-1.41 0L2.71 11.3c-.39.39-.39 1.02 0 1.41L7.3 17.3c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L5.83 13H20c.55 0 1-.45 1-1V8c0-.55-.45-1-1-1s-1 .45-1 1z\"/>";
    private const string RemoveIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18.3 5.71c-.39-.39-1.02-.39-1.41 0L12 10.59 7.11 5.7c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41L10.59 12 5.7 16.89c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0L12 13.41l4.89 4.89c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L13.41 12l4.89-4.89c.38-.38.38-1.02 0-1.4z\"/>";
    private const string ClearAllIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 16h2c.55 0 1 .45 1 1s-.45 1-1 1h-2c-.55 0-1-.45-1-1s.45-1 1-1zm0-8h5c.55 0 1 .45 1 1s-.45 1-1 1h-5c-.55 0-1-.45-1-1s.45-1 1-1zm0 4h4c.55 0 1 .45 1 1s-.45 1-1 1h-4c-.55 0-1-.45-1-1s.45-1 1-1zM3 18c0 1.1.9 2 2 2h6c1.1 0 2-.9 2-2V8H3v10zM13 5h-2l-.71-.71c-.18-.18-.44-.29-.7-.29H6.41c-.26 0-.52.11-.7.29L5 5H3c-.55 0-1 .45-1 1s.45 1 1 1h10c.55 0 1-.45 1-1s-.45-1-1-1z\"/>";

    /// <summary>
    /// Only dereferenced inside the Cancel and Save click handlers in RenderActions, so it must be
    /// cascaded by the time a button is clicked.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public string ProductName { get; set; } = "";

    /// <summary>Piezas que indicó el usuario que llegan. El escáner solo agrega mientras no se llegue a este número.</summary>
    [Parameter] public int Quantity { get; set; }

    /// <summary>Si el usuario aún no declara cuántas piezas llegan, el foco inicial va a la cantidad en vez de a las series.</summary>
    [Parameter] public bool AskQuantityFirst { get; set; }

    /// <summary>Series previas de la línea, para continuar editando en vez de capturarlas desde cero.</summary>
    [Parameter] public IReadOnlyList<string> Initial { get; set; } = Array.Empty<string>();

    /// <summary>
    /// The list under edit; insertion order is both the numbering shown in the rows and the order
    /// returned on save. AddAsync rejects case-insensitive repeats, but the Initial entries are
    /// copied in without that check.
    /// </summary>
    private readonly List<string> _serials = [];
    /// <summary>
    /// Filled by the reference capture in RenderContent, so it is null until the first render; both
    /// key handlers check for that before using it.
    /// </summary>
    private MudTextField<string>? _input;
    private MudNumericField<int>? _quantityInput;
    /// <summary>
    /// Mirrors the serial field through its ValueChanged callback and is what AddAsync splits.
    /// </summary>
    private string? _text;
    /// <summary>
    /// Warning shown in a MudAlert only while non-null; AddAsync resets it first, QuantityChanged
    /// sets or clears it, and the alert's close icon clears it.
    /// </summary>
    private string? _message;

    /// <summary>
    /// Working copy of Quantity that Full, the labels, the footer and the result all read. At 0,
    /// Full is already true on an empty list, so the serial field starts disabled.
    /// </summary>
    private int _quantity;

    /// <summary>Ya están capturadas todas las pedidas y el escáner no agrega más; hay que aumentar la cantidad o quitar una.</summary>
    private bool Full => _serials.Count >= _quantity;

    /// <summary>
    /// Runs once per component instance, so later parameter updates from the parent never reset
    /// what the user has edited.
    /// </summary>
    protected override void OnInitialized()
    {
        _quantity = Quantity;
        _serials.AddRange(Initial);
    }

    /// <summary>
    /// Clamps negative input to 0 but never removes serials. Example: 5 serials and a new value of
    /// 3 give the warning "Hay 5 series y la cantidad es 3", and Save stays disabled until two rows
    /// are removed.
    /// </summary>
    private void QuantityChanged(int value)
    {
        _quantity = Math.Max(0, value);
        _message = _serials.Count > _quantity
            ? $"Hay {_serials.Count} series y la cantidad es {_quantity}: quite las que sobran."
            : null;
    }

    // El foco no acompaña al valor solo: se lo llevamos al campo de series al cerrar la cantidad, para que el
    // escaneo empiece como en cualquier otro campo (escanea y listo).
    private async Task QuantityKeyDownAsync(KeyboardEventArgs e)
    {
        // Only Enter moves focus on, and only when the quantity is positive, because at 0 the
        // serial field stays disabled and cannot take focus.
        if (e.Key is not ("Enter" or "NumpadEnter") || _input is null || _quantity <= 0)
        {
            return;
        }

        // El campo se habilita por la cantidad, no por el foco: primero hay que mostrarlo (habilitado).
        StateHasChanged();
        // Yielding lets the queued render apply Disabled=false before FocusAsync runs; a browser
        // does not focus a disabled input.
        await Task.Yield();
        await _input.FocusAsync();
    }

    private async Task KeyDownAsync(KeyboardEventArgs e)
    {
        // A scanner typically ends each read with Enter, so either Enter key commits the current
        // text.
        if (e.Key is "Enter" or "NumpadEnter")
        {
            await AddAsync();
        }
    }

    /// <summary>
    /// Shared by the Enter key and the field's adornment click.
    /// </summary>
    private async Task AddAsync()
    {
        // Un escáner (y el portapapeles) puede traer varias series juntas separadas por coma, punto y coma o
        // salto de línea. Se separan y se agregan todas; las ya registradas no se repiten.
        var parts = (_text ?? "")
            .Split([',', ';', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Starts each add with no warning so an older message does not linger after a successful
        // scan.
        _message = null;
        var duplicates = new List<string>();

        foreach (var part in parts)
        {
            // Ya están las pedidas y esto sería una más. La cantidad no se aumenta sola: si las series de más son
            // válidas, el usuario sube la cantidad a mano.
            if (Full)
            {
                _message = $"Ya registró las {_quantity} series. Si llegaron más, aumente la cantidad.";
                break;
            }

            // Also catches repeats inside one paste, since earlier parts are already in the list.
            // Example: "A1, a1;B2" with room for 3 adds A1 and B2 and reports a1.
            if (_serials.Contains(part, StringComparer.OrdinalIgnoreCase))
            {
                duplicates.Add(part);
                continue;
            }

            _serials.Add(part);
        }

        if (duplicates.Count > 0)
        {
            // Replaces the full-list message whenever any duplicate was seen earlier in the same
            // call.
            _message = $"Ya estaba en la lista: {string.Join(", ", duplicates)}.";
        }

        // Clearing both the bound value and the field itself leaves the input empty for the next
        // scan.
        _text = null;
        if (_input is not null)
        {
            await _input.ClearAsync();

            // Al llegar al tope, el campo se deshabilita (ya no entra escaneado); el foco se queda en el último
            // campo habilitado para que el escaneo siga aterrizando donde tiene que estar.
            if (!Full)
            {
                await _input.FocusAsync();
            }
        }
    }

    /// <summary>
    /// Builds the dialog by hand; each RenderFragment gets its own builder, which is why sequence
    /// numbers restart at 0 in every Render method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", new RenderFragment(RenderTitle));
        builder.AddAttribute(2, "DialogContent", new RenderFragment(RenderContent));
        builder.AddAttribute(3, "DialogActions", new RenderFragment(RenderActions));
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Series o IMEI")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(3);
        builder.AddComponentParameter(4, "Typo", Typo.body2);
        builder.AddComponentParameter(5, "Class", "nx-text-muted");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, ProductName)));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DirtyGuard>(0);
        builder.CloseComponent();

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "nx-serials");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "nx-serials-inputs");

        // Immediate makes QuantityChanged fire as the user types rather than on blur; Min and Max
        // bound the spinner to 0–9999.
        builder.OpenComponent<MudNumericField<int>>(5);
        builder.AddComponentParameter(6, "Margin", Margin.Dense);
        builder.AddComponentParameter(7, "Value", _quantity);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<int>(this, QuantityChanged));
        builder.AddComponentParameter(9, "Label", "Cantidad que llega");
        builder.AddComponentParameter(10, "Required", true);
        builder.AddComponentParameter(11, "RequiredError", "Obligatorio");
        builder.AddComponentParameter(12, "Min", 0);
        builder.AddComponentParameter(13, "Max", 9999);
        builder.AddComponentParameter(14, "Variant", Variant.Outlined);
        builder.AddComponentParameter(15, "Immediate", true);
        // AskQuantityFirst decides which of the two fields gets autofocus; the serial field uses
        // its negation, so exactly one of them does.
        builder.AddComponentParameter(16, "AutoFocus", AskQuantityFirst);
        builder.AddComponentParameter(17, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, QuantityKeyDownAsync));
        builder.AddComponentParameter(18, "Class", "qty nx-no-enter");
        builder.AddComponentReferenceCapture(19, value => _quantityInput = (MudNumericField<int>)value);
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(20);
        builder.AddComponentParameter(21, "Margin", Margin.Dense);
        builder.AddComponentParameter(22, "Variant", Variant.Outlined);
        builder.AddComponentParameter(23, "Immediate", true);
        builder.AddComponentParameter(24, "AutoFocus", !AskQuantityFirst);
        // Label picks the first case that matches: no quantity, then full, then the normal prompt.
        builder.AddComponentParameter(25, "Label",
            _quantity <= 0 ? "Indique primero la cantidad"
            : Full ? "Ya registró todas las series"
            : "Escanee o escriba la serie y presione Enter");
        // Same condition as the label's first two cases, so a disabled field always explains why.
        builder.AddComponentParameter(26, "Disabled", _quantity <= 0 || Full);
        builder.AddComponentParameter(27, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyDownAsync));
        builder.AddComponentParameter(28, "Class", "serial nx-no-enter");
        builder.AddComponentParameter(29, "Adornment", Adornment.End);
        builder.AddComponentParameter(30, "AdornmentIcon", ReturnIcon);
        // Clicking the adornment commits the text like Enter does, for users without a scanner.
        builder.AddComponentParameter(31, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
        builder.AddComponentParameter(32, "Placeholder", "Una o varias separadas por coma");
        builder.AddComponentParameter(33, "Value", _text);
        builder.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _text = value; }));
        builder.AddComponentReferenceCapture(35, value => _input = (MudTextField<string>)value);
        builder.CloseComponent();

        builder.CloseElement();

        // Close clears _message, so the alert stays away until a handler sets a new warning.
        if (_message is not null)
        {
            builder.OpenComponent<MudAlert>(36);
            builder.AddComponentParameter(37, "Severity", Severity.Warning);
            builder.AddComponentParameter(38, "Dense", true);
            builder.AddComponentParameter(39, "Class", "mt-2");
            builder.AddComponentParameter(40, "ShowCloseIcon", true);
            builder.AddComponentParameter(41, "CloseIconClicked", EventCallback.Factory.Create<MudAlert>(this, () => { _message = null; }));
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(content => content.AddContent(0, _message)));
            builder.CloseComponent();
        }

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "nx-serials-list");
        if (_serials.Count == 0)
        {
            builder.AddMarkupContent(45, "<div class=\"empty\">Aún no hay series. Escanee la primera.</div>");
        }

        // Each row reuses sequence numbers 46–58, and without keys Blazor matches rows by position
        // when one is removed.
        for (var i = 0; i < _serials.Count; i++)
        {
            // Copied to a local so each remove button's lambda closes over its own serial, not the
            // loop index.
            var serial = _serials[i];
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "row");

            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "n");
            // Numbering is one-based for display only; the index is not used to remove.
            builder.AddContent(50, i + 1);
            builder.CloseElement();

            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "value");
            builder.AddContent(53, serial);
            builder.CloseElement();

            builder.OpenComponent<MudIconButton>(54);
            builder.AddComponentParameter(55, "Icon", RemoveIcon);
            builder.AddComponentParameter(56, "Size", Size.Small);
            builder.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _serials.Remove(serial); }));
            builder.AddComponentParameter(58, "aria-label", "Quitar " + serial);
            builder.CloseComponent();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "nx-serials-foot");

        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "count");

        builder.OpenElement(63, "span");
        builder.AddContent(64, "Registradas ");
        builder.OpenElement(65, "strong");
        builder.AddContent(66, _serials.Count);
        builder.CloseElement();
        builder.AddContent(67, " de ");
        builder.AddContent(68, _quantity);
        builder.CloseElement();

        // Footer shows one of three states. Example: quantity 5 with 3 serials shows "Faltan 2";
        // with 7 it shows "Sobran 2"; equal and positive shows "Completas". At 0 serials and
        // quantity 0, nothing is shown.
        if (_serials.Count < _quantity)
        {
            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "class", "pending");
            builder.AddContent(71, "Faltan ");
            builder.OpenElement(72, "strong");
            builder.AddContent(73, _quantity - _serials.Count);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_serials.Count > _quantity)
        {
            builder.OpenElement(74, "span");
            builder.AddAttribute(75, "class", "over");
            builder.AddContent(76, "Sobran ");
            builder.OpenElement(77, "strong");
            builder.AddContent(78, _serials.Count - _quantity);
            builder.CloseElement();
            builder.AddContent(79, ": quite las que no llegaron");
            builder.CloseElement();
        }
        else if (_quantity > 0)
        {
            builder.AddMarkupContent(80, "<span class=\"done\">Completas</span>");
        }

        builder.CloseElement();

        builder.OpenComponent<MudButton>(81);
        builder.AddComponentParameter(82, "Variant", Variant.Text);
        builder.AddComponentParameter(83, "Color", Color.Error);
        builder.AddComponentParameter(84, "StartIcon", ClearAllIcon);
        builder.AddComponentParameter(85, "Disabled", _serials.Count == 0);
        // Empties the list in one click without confirmation; the button is disabled only when the
        // list is already empty.
        builder.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _serials.Clear(); }));
        builder.AddAttribute(87, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Quitar todas")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        // Cancel closes without a result, so none of the edits reach the caller.
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { MudDialog.Cancel(); }));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cancelar")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(3);
        builder.AddComponentParameter(4, "Variant", Variant.Filled);
        builder.AddComponentParameter(5, "Color", Color.Primary);
        // Save allows fewer serials than the quantity, for example 3 of 5. It is blocked only when
        // the quantity is 0 or there are excess serials.
        builder.AddComponentParameter(6, "Disabled", _quantity <= 0 || _serials.Count > _quantity);
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            // ToList hands the caller a new list, separate from the dialog's _serials.
            MudDialog.Close(DialogResult.Ok(new SerialEntryResult(_quantity, _serials.ToList())));
        }));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Guardar")));
        builder.CloseComponent();
    }
}
