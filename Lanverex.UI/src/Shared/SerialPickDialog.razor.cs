/*
 * Shows a two-list dialog where the user moves product serials from an "available" list into a
 * "chosen" list, then returns the chosen ones as the dialog result. On start, the available list
 * comes either from the caller or from the inventory client, keeping only in-stock serials from
 * the given warehouse. From then on, the available side is always recomputed from that list, the
 * chosen list and the search text. Clicks, double-clicks, arrow buttons and Enter in the scan
 * field all end in Add or Remove, which keep the marks, the optional maximum and the error message
 * consistent. The render tree is built by hand, so every frame keeps a fixed sequence number.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

// Diálogo «pase» de series: disponibles a la izquierda, elegidas a la
// derecha. Escanear o escribir la serie y pulsar Intro equivale a pasarla.
public class SerialPickDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by MudBlazor's dialog host, and used only by the Cancel and Save buttons to close
    /// the dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>
    /// Queried only when the caller passes no Choices.
    /// </summary>
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = default!;

    // Lista ya filtrada por el llamador; si no llega, se consultan las
    // series disponibles del producto.
    [Parameter] public IReadOnlyList<string>? Choices { get; set; }
    /// <summary>
    /// Product whose serials are looked up; ignored when Choices is given.
    /// </summary>
    [Parameter] public Guid ProductId { get; set; }
    // Almacén del que se toman las series; vacío = todos, y entonces se
    // muestra el almacén de cada serie.
    [Parameter] public string? Warehouse { get; set; }
    /// <summary>
    /// Shown as muted text under the dialog title.
    /// </summary>
    [Parameter] public string ProductName { get; set; } = "";
    // Series ya elegidas de antemano.
    [Parameter] public IReadOnlyList<string> Initial { get; set; } = Array.Empty<string>();
    // Título de la lista de elegidas.
    [Parameter] public string ChosenTitle { get; set; } = "Salen";
    // Límite de series que se pueden elegir.
    [Parameter] public int? Max { get; set; }

    /// <summary>
    /// Null while loading, which the available box draws as skeleton rows; after loading it is
    /// never null, even on an API error.
    /// </summary>
    private IReadOnlyList<Choice>? _available;
    /// <summary>
    /// Chosen serials in the order they were added; this order is what the right list shows and
    /// what Save returns.
    /// </summary>
    private readonly List<string> _chosen = new();
    /// <summary>
    /// Marks on each side are kept apart so the two arrow buttons act only on their own list.
    /// </summary>
    private readonly HashSet<string> _leftMarked = new();
    private readonly HashSet<string> _rightMarked = new();
    /// <summary>
    /// Raw text of the scan field; it both filters the left list and is the serial that Enter tries
    /// to add.
    /// </summary>
    private string? _input;
    /// <summary>
    /// Only one message is kept; each new action clears or replaces it.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Free slots left under Max, or unlimited when Max is null. Example: Max 3 with 2 chosen gives
    /// 1; with 5 chosen it gives 0, not -1.
    /// </summary>
    private int Room => Max is { } m ? Math.Max(0, m - _chosen.Count) : int.MaxValue;

    /// <summary>
    /// Available serials not yet chosen, narrowed to those that contain the trimmed input, ignoring
    /// case. It is lazy, so each use re-runs the query against the current state.
    /// </summary>
    private IEnumerable<Choice> Filtered
    {
        get
        {
            var text = (_input ?? "").Trim();
            return (_available ?? Array.Empty<Choice>()).Where(c =>
                !_chosen.Contains(c.Serial)
                && (text.Length == 0
                    || c.Serial.Contains(text, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// Initial is copied first, so its serials are left out of the available side from the first
    /// render.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _chosen.AddRange(Initial);
        // Serials from the caller are taken as they are, with no status or warehouse check and no
        // detail text.
        if (Choices is not null)
        {
            // Detail is null here, so no warehouse line is drawn under these serials.
            _available = Choices.Select(s => new Choice(s, null)).ToList();
            return;
        }
        try
        {
            // The result is filtered here to InStock serials and, when Warehouse is set, to that
            // warehouse only.
            var rows = await Inventory.FindSerialsAsync(null, ProductId);
            // The warehouse becomes the detail text only when no warehouse was given, because then
            // serials from several warehouses are mixed.
            _available = rows
                .Where(s => s.Status == SerialState.InStock
                            && (string.IsNullOrEmpty(Warehouse) || s.Warehouse == Warehouse))
                .Select(s => new Choice(s.Serial, string.IsNullOrEmpty(Warehouse) ? s.Warehouse : null))
                .ToList();
        }
        catch (ApiException ex)
        {
            // An empty list instead of null ends the skeleton state, so the box shows its "no
            // serials" message under the warning.
            _error = ex.Message;
            _available = Array.Empty<Choice>();
        }
    }

    /// <summary>
    /// HashSet.Remove returns false when the serial was not marked, so one call both unmarks and
    /// marks.
    /// </summary>
    private static void Toggle(HashSet<string> marked, string serial)
    {
        if (!marked.Remove(serial)) marked.Add(serial);
    }

    /// <summary>
    /// Shared by double-click, the pass button and the scan field, so all three follow the same Max
    /// rule.
    /// </summary>
    private void Add(IReadOnlyList<string> serials)
    {
        // The error is cleared first, so a successful add also hides an earlier warning.
        _error = null;
        // Drops serials already chosen (exact, case-sensitive match), so duplicates never count
        // against Room.
        var fits = serials.Where(s => !_chosen.Contains(s)).ToList();
        // Si se pasan más series que el máximo, las sobrantes no se añaden
        // y se avisa.
        var accepted = fits.Take(Room).ToList();
        // Example: Max 3, 2 chosen, 3 marked serials passed: fits is 3, accepted is 1, and the
        // warning is shown.
        if (accepted.Count < fits.Count)
            _error = $"Solo pueden salir {Max} serie(s) de este producto.";
        _chosen.AddRange(accepted);
        // Only accepted serials lose their left mark; the ones over the limit stay marked.
        foreach (var s in accepted) _leftMarked.Remove(s);
        // Clearing the input also clears the filter, so the left list shows everything again after
        // each add.
        _input = null;
    }

    /// <summary>
    /// Removed serials drop out of the chosen list, and because Filtered only leaves out chosen
    /// ones they appear on the left again.
    /// </summary>
    private void Remove(IReadOnlyList<string> serials)
    {
        foreach (var s in serials)
        {
            _chosen.Remove(s);
            _rightMarked.Remove(s);
        }
        _error = null;
    }

    /// <summary>
    /// The marks are copied to a list before Remove changes _rightMarked inside its loop.
    /// </summary>
    private void RemoveMarked() => Remove(_rightMarked.ToList());

    /// <summary>
    /// Both the main Enter and the keypad Enter trigger an add, and other keys only edit the text.
    /// </summary>
    private async Task OnKeyAsync(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "Enter":
            case "NumpadEnter":
                await AddTypedAsync();
                break;
        }
    }

    // Escribe/escanea la serie y pulsa — exige que exista entre las
    // disponibles del producto; una sola coincidencia del filtro vale.
    private Task AddTypedAsync()
    {
        // Trimmed so that spaces around a scanned or pasted serial do not block the match.
        var text = (_input ?? "").Trim();
        _error = null;
        if (text.Length == 0) return Task.CompletedTask;
        // This duplicate check ignores case, unlike the one in Add, so "abc" is rejected when
        // "ABC" is already chosen.
        if (_chosen.Contains(text, StringComparer.OrdinalIgnoreCase))
        {
            _error = $"La serie {text} ya está en la lista.";
            // The input is cleared here but kept on the "not found" path below, so the user can
            // correct it.
            _input = null;
            return Task.CompletedTask;
        }
        // The list is taken before Add runs, because Add changes _chosen and _input, and Filtered
        // reads both.
        var matches = Filtered.ToList();
        // An exact match is searched in the whole available list, ignoring case, and the stored
        // spelling is what gets added.
        string? exact = _available?.FirstOrDefault(a =>
            string.Equals(a.Serial, text, StringComparison.OrdinalIgnoreCase))?.Serial;
        // Without an exact match, a partial text is accepted only when the filter leaves exactly
        // one serial. Example: "A12" against "XA123" and "B999" adds "XA123"; against "XA123" and
        // "A120" it is rejected.
        exact ??= matches.Count == 1 ? matches[0].Serial : null;
        if (exact is null)
        {
            _error = $"La serie {text} no está entre las disponibles de este producto.";
            return Task.CompletedTask;
        }
        Add(new[] { exact });
        return Task.CompletedTask;
    }

    /// <summary>
    /// The title, content and actions fragments take sequence numbers in separate ranges, so their
    /// frames never share a number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "nx-serial-pick");
        builder.AddAttribute(2, "TitleContent", new RenderFragment(RenderTitle));
        builder.AddAttribute(13, "DialogContent", new RenderFragment(RenderContent));
        builder.AddAttribute(111, "DialogActions", new RenderFragment(RenderActions));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the fixed heading with the product name under it.
    /// </summary>
    private void RenderTitle(RenderTreeBuilder b)
    {
        b.OpenComponent<MudText>(3);
        b.AddComponentParameter(4, "Typo", Typo.h6);
        b.AddAttribute(5, "ChildContent", (RenderFragment)(t => t.AddContent(6, "Series o IMEI")));
        b.CloseComponent();
        b.AddMarkupContent(7, " ");
        b.OpenComponent<MudText>(8);
        b.AddComponentParameter(9, "Typo", Typo.body2);
        b.AddComponentParameter(10, "Class", "nx-text-muted");
        b.AddAttribute(11, "ChildContent", (RenderFragment)(t => t.AddContent(12, ProductName)));
        b.CloseComponent();
    }

    /// <summary>
    /// Draws the scan field, then the two boxes with the arrow buttons between them, then the
    /// counter and any warning.
    /// </summary>
    private void RenderContent(RenderTreeBuilder b)
    {
        RenderScanField(b);
        b.AddMarkupContent(29, " ");

        b.OpenElement(30, "div");
        b.AddAttribute(31, "class", "serials-transfer");
        RenderAvailableBox(b);
        b.AddMarkupContent(54, " ");
        RenderArrows(b);
        b.AddMarkupContent(74, " ");
        RenderChosenBox(b);
        b.CloseElement();

        b.AddMarkupContent(92, " ");
        RenderCount(b);
        RenderError(b);
    }

    /// <summary>
    /// Immediate makes ValueChanged fire on each keystroke, so the left list filters as the user
    /// types.
    /// </summary>
    private void RenderScanField(RenderTreeBuilder b)
    {
        b.OpenComponent<MudTextField<string>>(14);
        b.AddComponentParameter(15, "Immediate", true);
        b.AddComponentParameter(16, "Variant", Variant.Outlined);
        b.AddComponentParameter(17, "Margin", Margin.Dense);
        b.AddComponentParameter(18, "AutoFocus", true);
        b.AddComponentParameter(19, "MaxLength", 60);
        b.AddComponentParameter(20, "Label", "Escanee la serie o escriba para buscarla");
        b.AddComponentParameter(21, "OnKeyDown",
            EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyAsync));
        b.AddComponentParameter(22, "Class", "nx-no-enter serials-scan");
        b.AddComponentParameter(23, "autocomplete", "off");
        b.AddComponentParameter(24, "Adornment", Adornment.End);
        b.AddComponentParameter(25, "AdornmentIcon",
            "<path d=\"M19 8v3H5.83l2.88-2.88c.39-.39.39-1.02 0-1.41-.39-.39-1.02-.39-1.41 0L2.71 11.3c-.39.39-.39 1.02 0 1.41L7.3 17.3c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L5.83 13H20c.55 0 1-.45 1-1V8c0-.55-.45-1-1-1s-1 .45-1 1z\"/>");
        // Clicking the end icon runs the same add as Enter.
        b.AddComponentParameter(26, "OnAdornmentClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, AddTypedAsync));
        // Value and ValueChanged form the two-way binding on _input, which Add and AddTypedAsync
        // clear.
        b.AddComponentParameter(27, "Value", _input);
        b.AddComponentParameter(28, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string value) => { _input = value; }));
        b.CloseComponent();
    }

    private void RenderAvailableBox(RenderTreeBuilder b)
    {
        b.OpenElement(32, "div");
        b.AddAttribute(33, "class", "serials-box");

        b.OpenElement(34, "div");
        b.AddAttribute(35, "class", "serials-box-title");
        b.AddContent(36, "Disponibles ");
        // The count is for all matches, even when the list below shows only the first 200.
        b.AddContent(37, _available is null ? "" : $"({Filtered.Count()})");
        b.CloseElement();
        b.AddMarkupContent(38, " ");

        b.OpenElement(39, "ul");
        if (_available is null)
        {
            // Placeholder rows drawn while _available is still null; the same sequence numbers
            // repeat on each pass of the loop.
            for (var i = 0; i < 4; i++)
            {
                b.OpenElement(40, "li");
                b.OpenComponent<MudSkeleton>(41);
                b.AddComponentParameter(42, "Width", "70%");
                b.CloseComponent();
                b.CloseElement();
            }
        }
        else if (!Filtered.Any())
        {
            b.OpenElement(43, "li");
            b.AddAttribute(44, "class", "empty");
            // The message is picked in this order: text typed gives "no match", otherwise a
            // non-empty source list means every serial is chosen, otherwise there are none at all.
            b.AddContent(45, _input?.Length > 0
                ? "Ninguna serie disponible coincide."
                : _available.Count > 0
                    ? "Todas las disponibles ya están elegidas."
                    : "No hay series disponibles de este producto.");
            b.CloseElement();
        }
        else
        {
            // Shows at most 200 rows, so a large stock does not create thousands of elements.
            foreach (var choice in Filtered.Take(200))
            {
                // Copied into a local so each row's handlers capture their own serial.
                var serial = choice.Serial;
                b.OpenElement(46, "li");
                b.AddAttribute(47, "class", _leftMarked.Contains(serial) ? "marked" : "");
                // A single click toggles the mark, and a double-click adds the serial straight
                // away.
                b.AddAttribute(48, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(_leftMarked, serial)));
                b.AddAttribute(49, "ondblclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Add(new[] { serial })));
                b.OpenElement(50, "span");
                b.AddContent(51, serial);
                b.CloseElement();
                if (choice.Detail is { } detail)
                {
                    b.OpenElement(52, "small");
                    b.AddContent(53, detail);
                    b.CloseElement();
                }
                b.CloseElement();
            }
        }
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderArrows(RenderTreeBuilder b)
    {
        b.OpenElement(55, "div");
        b.AddAttribute(56, "class", "serials-arrows");

        b.OpenElement(57, "button");
        b.AddAttribute(58, "type", "button");
        b.AddAttribute(59, "title", "Pasar las marcadas");
        b.AddAttribute(60, "aria-label", "Pasar las marcadas");
        // Off when nothing is marked or the maximum is reached. Marks hidden by the current filter
        // still count and are passed too.
        b.AddAttribute(61, "disabled", _leftMarked.Count == 0 || Room == 0);
        b.AddAttribute(62, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Add(_leftMarked.ToList())));
        b.OpenComponent<MudIcon>(63);
        b.AddComponentParameter(64, "Icon",
            "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9.29 6.71c-.39.39-.39 1.02 0 1.41L13.17 12l-3.88 3.88c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0l4.59-4.59c.39-.39.39-1.02 0-1.41L10.7 6.7c-.38-.38-1.02-.38-1.41.01z\"/>");
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(65, " ");

        b.OpenElement(66, "button");
        b.AddAttribute(67, "type", "button");
        b.AddAttribute(68, "title", "Quitar las marcadas");
        b.AddAttribute(69, "aria-label", "Quitar las marcadas");
        b.AddAttribute(70, "disabled", _rightMarked.Count == 0);
        b.AddAttribute(71, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, RemoveMarked));
        b.OpenComponent<MudIcon>(72);
        b.AddComponentParameter(73, "Icon",
            "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14.71 6.71c-.39-.39-1.02-.39-1.41 0L8.71 11.3c-.39.39-.39 1.02 0 1.41l4.59 4.59c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L10.83 12l3.88-3.88c.39-.39.38-1.03 0-1.41z\"/>");
        b.CloseComponent();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderChosenBox(RenderTreeBuilder b)
    {
        b.OpenElement(75, "div");
        b.AddAttribute(76, "class", "serials-box");

        b.OpenElement(77, "div");
        b.AddAttribute(78, "class", "serials-box-title");
        b.AddContent(79, ChosenTitle);
        b.AddContent(80, " (");
        b.AddContent(81, _chosen.Count);
        b.AddContent(82, ")");
        b.CloseElement();
        b.AddMarkupContent(83, " ");

        b.OpenElement(84, "ul");
        // Rows follow the order of _chosen, and handlers mirror the left list: a click marks, a
        // double-click removes.
        foreach (var serial in _chosen)
        {
            b.OpenElement(85, "li");
            b.AddAttribute(86, "class", _rightMarked.Contains(serial) ? "marked" : "");
            b.AddAttribute(87, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(_rightMarked, serial)));
            b.AddAttribute(88, "ondblclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(new[] { serial })));
            b.OpenElement(89, "span");
            b.AddContent(90, serial);
            b.CloseElement();
            b.CloseElement();
        }
        if (_chosen.Count == 0)
            b.AddMarkupContent(91, "<li class=\"empty\">Escanee o pase las series de la izquierda.</li>");
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderCount(RenderTreeBuilder b)
    {
        b.OpenElement(93, "div");
        b.AddAttribute(94, "class", "serials-count");

        b.OpenElement(95, "span");
        b.AddContent(96, "Elegidas ");
        b.OpenElement(97, "b");
        b.AddContent(98, _chosen.Count);
        b.CloseElement();
        b.CloseElement();

        // The limit is drawn only when Max is set.
        if (Max is { } max)
        {
            b.OpenElement(99, "span");
            b.AddMarkupContent(100, "Máximo ");
            b.OpenElement(101, "b");
            b.AddContent(102, max);
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
    }

    private void RenderError(RenderTreeBuilder b)
    {
        if (_error is null) return;
        b.OpenComponent<MudAlert>(103);
        b.AddComponentParameter(104, "Severity", Severity.Warning);
        b.AddComponentParameter(105, "Dense", true);
        b.AddComponentParameter(106, "Class", "mt-2");
        b.AddComponentParameter(107, "ShowCloseIcon", true);
        // Closing the alert only clears the message and changes no list.
        b.AddComponentParameter(108, "CloseIconClicked",
            EventCallback.Factory.Create<MudAlert>(this, () => { _error = null; }));
        b.AddAttribute(109, "ChildContent", (RenderFragment)(t => t.AddContent(110, _error)));
        b.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(112);
        b.AddComponentParameter(113, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddAttribute(114, "ChildContent", (RenderFragment)(t => t.AddContent(115, "Cancelar")));
        b.CloseComponent();
        b.AddMarkupContent(116, " ");
        b.OpenComponent<MudButton>(117);
        b.AddComponentParameter(118, "Variant", Variant.Filled);
        b.AddComponentParameter(119, "Color", Color.Primary);
        b.AddComponentParameter(120, "Class", "nx-save-key");
        // Returns a new list copied from _chosen as the Ok result.
        b.AddComponentParameter(121, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this,
                () => MudDialog.Close(DialogResult.Ok(_chosen.ToList()))));
        b.AddAttribute(122, "ChildContent", (RenderFragment)(t => t.AddContent(123, "Guardar series")));
        b.CloseComponent();
    }

    /// <summary>
    /// Detail holds the warehouse when serials from all warehouses are listed, and is null
    /// otherwise.
    /// </summary>
    private sealed record Choice(string Serial, string? Detail);
}
