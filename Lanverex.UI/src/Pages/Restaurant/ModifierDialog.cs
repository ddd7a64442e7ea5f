using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>
/// Pasos de un producto con modificadores: adiciones, quitas y elección.
///
/// Cada grupo es un paso, y un paso tiene su estado: los que faltan por
/// contestar los pinta la vista; el que se está llenando va abierto; los que
/// ya cumplen se ven resueltos y muestran un resumen, y se puede volver a ellos
/// para corregir. Si el grupo acepta mitades, ahí mismo sale. Si se intenta
/// cerrar sin haber cumplido, el diálogo abre el paso incompleto, y el aviso le
/// dice qué exactamente falta.
/// </summary>
public partial class ModifierDialog : ComponentBase
{
    private const string CheckIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9 16.17L5.53 12.7c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41l4.18 4.18c.39.39 1.02.39 1.41 0L20.29 7.71c.39-.39.39-1.02 0-1.41-.39-.39-1.02-.39-1.41 0L9 16.17z\"/>";
    private const string AddCircleIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 7c-.55 0-1 .45-1 1v3H8c-.55 0-1 .45-1 1s.45 1 1 1h3v3c0 .55.45 1 1 1s1-.45 1-1v-3h3c.55 0 1-.45 1-1s-.45-1-1-1h-3V8c0-.55-.45-1-1-1zm0-5C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>";
    private const string RemoveCircleIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M7 12c0 .55.45 1 1 1h8c.55 0 1-.45 1-1s-.45-1-1-1H8c-.55 0-1 .45-1 1zm5-10C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>";
    private const string RadioCheckedIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/><circle cx=\"12\" cy=\"12\" r=\"5\"/>";
    private const string AddIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string BlockIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM4 12c0-4.42 3.58-8 8-8 1.85 0 3.55.63 4.9 1.69L5.69 16.9C4.63 15.55 4 13.85 4 12zm8 8c-1.85 0-3.55-.63-4.9-1.69L18.31 7.1C19.37 8.45 20 10.15 20 12c0 4.42-3.58 8-8 8z\"/>";
    private const string RemoveIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13H6c-.55 0-1-.45-1-1s.45-1 1-1h12c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string ArrowDownIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 5v11.17l-4.88-4.88c-.39-.39-1.03-.39-1.42 0-.39.39-.39 1.02 0 1.41l6.59 6.59c.39.39 1.02.39 1.41 0l6.59-6.59c.39-.39.39-1.02 0-1.41-.39-.39-1.02-.39-1.41 0L13 16.17V5c0-.55-.45-1-1-1s-1 .45-1 1z\"/>";
    private const string WholeIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M12,2C6.47,2,2,6.47,2,12s4.47,10,10,10s10-4.47,10-10S17.53,2,12,2z\"/></g></g>";
    private const string HalvesIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M12,22c5.52,0,10-4.48,10-10S17.52,2,12,2S2,6.48,2,12S6.48,22,12,22z M13,4.07c3.94,0.49,7,3.85,7,7.93s-3.05,7.44-7,7.93 V4.07z\"/></g>";

    /// <summary>
    /// `false` means whole and `true` means halves. The value goes straight to `SetHalves`.
    /// </summary>
    private static readonly IReadOnlyList<NxSegmented<bool>.Option> WholeOrHalves =
    [
        new(false, "Entera", WholeIcon),
        new(true, "Mitad y mitad", HalvesIcon),
    ];

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter, EditorRequired] public MenuProductDto Product { get; set; } = null!;
    [Parameter] public IReadOnlyList<ModifierGroupDto> Groups { get; set; } = [];

    // La cantidad en la que el camarero tenía contada cada opción. El orden de
    // las líneas lo marca esto, no las opciones del producto.
    private readonly Dictionary<Guid, int> _counts = [];
    /// <summary>
    /// Ids of groups left through `Open` or `Next`. They are used only to show an optional, empty
    /// step as done.
    /// </summary>
    private readonly HashSet<Guid> _visited = [];

    /// <summary>El grupo cuya página está abierta, o null si no hay ninguno abierto.</summary>
    private int? _open = 0;

    /// <summary>El grupo en el que el camarero eligió las mitades aunque le falte una.</summary>
    private Guid? _halvesGroup;
    /// <summary>
    /// Two halves: slot 0 is the first half, slot 1 the second, and null means not chosen yet. They
    /// are used only while `_halvesGroup` is set, and are cleared when leaving halves.
    /// </summary>
    private readonly Guid?[] _half = new Guid?[2];
    private decimal _quantity = 1;
    private string? _note;
    private string? _error;

    /// <summary>El grupo que parte el producto por mitades, si es que hay uno.</summary>
    private ModifierGroupDto? HalvesGroup => Groups.FirstOrDefault(g => g.Id == _halvesGroup);

    /// <summary>
    /// Lo que cuesta una unidad con estas opciones: el producto, más lo que
    /// suman las opciones elegidas, más el grupo de mitades. Lo que se cuente de
    /// más se ve como error antes de llegar aquí.
    /// </summary>
    private decimal UnitTotal => Product.Price
        + Groups.Where(g => g.Id != _halvesGroup).SelectMany(g => g.Options).Sum(o => o.Price * _counts.GetValueOrDefault(o.Id))
        + HalvesPrice;

    /// <summary>
    /// La mitad y mitad cambia el precio del producto: se cobra la más cara de
    /// las dos, o el promedio, que es lo que la política del local diga que se cobre.
    /// </summary>
    private decimal HalvesPrice
    {
        get
        {
            var group = HalvesGroup;
            // This returns 0 until there is a halves group and both slots are set. While one half
            // is missing, the shown total leaves the halves price out.
            if (group is null || _half[0] is not { } a || _half[1] is not { } b) return 0;
            // Ids in `_half` come only from this group's options: `SetHalves` takes them from
            // `group.Options` and `PickHalf` from the rendered buttons. `First` relies on that and
            // throws if an id is not found.
            var first = group.Options.First(o => o.Id == a).Price;
            var second = group.Options.First(o => o.Id == b).Price;
            // Average rounds to whole units with midpoints away from zero: 8.50 and 9.00 give
            // 8.75, which rounds to 9. Otherwise the higher price is charged: 8.50 and 9.00 give
            // 9.00.
            return group.HalfPricing == HalfPricingKind.Average
                ? decimal.Round((first + second) / 2, 0, MidpointRounding.AwayFromZero)
                : Math.Max(first, second);
        }
    }

    /// <summary>La regla que se muestra en el paso cuando va por mitades.</summary>
    private static string HalvesRule(ModifierGroupDto g) => g.HalfPricing == HalfPricingKind.Average
        ? "Mitad y mitad · se cobra el promedio"
        : "Mitad y mitad · se cobra la más cara";

    // ---------------- pasos ----------------

    private static string KindClass(ModifierGroupDto g) => g.Kind switch
    {
        ModifierKindDto.Add => "k-add",
        ModifierKindDto.Remove => "k-remove",
        _ => "k-choose"
    };

    private static string KindName(ModifierGroupDto g) => g.Kind switch
    {
        ModifierKindDto.Add => "Adicionar",
        ModifierKindDto.Remove => "Quitar",
        _ => "Elegir"
    };

    private static string KindIcon(ModifierGroupDto g) => g.Kind switch
    {
        ModifierKindDto.Add => AddCircleIcon,
        ModifierKindDto.Remove => RemoveCircleIcon,
        _ => RadioCheckedIcon,
    };

    /// <summary>Si una misma opción del grupo se puede pedir más de una vez.</summary>
    private static bool Repeats(ModifierGroupDto g) => g.Kind != ModifierKindDto.Remove && g.MaxSelect > 1;

    /// <summary>
    /// Whether the group may be closed: in halves, both halves chosen; otherwise at least
    /// `MinSelect` options counted (the server refuses fewer).
    /// </summary>
    private bool Satisfied(ModifierGroupDto g) => g.Id == _halvesGroup
        ? _half[0] is not null && _half[1] is not null
        : Count(g) >= g.MinSelect;

    /// <summary>Cuántas opciones lleva contadas el grupo.</summary>
    private int Count(ModifierGroupDto g) => g.Options.Sum(o => _counts.GetValueOrDefault(o.Id));

    /// <summary>
    /// Lo que lleva el grupo, en una línea: las opciones con su cantidad o, si
    /// va por mitades, el sabor de cada mitad.
    /// </summary>
    private string Summary(ModifierGroupDto g)
    {
        if (g.Id == _halvesGroup)
        {
            // A missing half shows as "…", so the summary always has two parts, e.g. "½ A / ½ …".
            var names = _half.Select(id => g.Options.FirstOrDefault(o => o.Id == id)?.Name ?? "…");
            return string.Join(" / ", names.Select(n => "½ " + n));
        }

        // Lines follow the group's option order. A count above 1 gets an "N× " prefix, e.g. "2×
        // A".
        var lines = g.Options.Where(o => _counts.GetValueOrDefault(o.Id) > 0)
            .Select(o => (_counts[o.Id] > 1 ? $"{_counts[o.Id]}× " : "") + RestaurantUi.OptionText(g, o))
            .ToList();
        // An empty group reads "Falta elegir" if it requires picks, otherwise "Nada".
        return lines.Count == 0 ? (g.MinSelect > 0 ? "Falta elegir" : "Nada") : string.Join(", ", lines);
    }

    /// <summary>
    /// Abre una página, o la cierra si ya estaba abierta. La que estaba abierta
    /// antes queda visitada: un paso sin nada elegido se ve resuelto solo
    /// después de haber pasado por él.
    /// </summary>
    private void Open(int index)
    {
        // Only switching away from a different group marks it visited. Tapping the open header
        // just closes it and leaves the visited state unchanged.
        if (_open is { } current && current != index) _visited.Add(Groups[current].Id);
        // Tapping the open step's header closes it, leaving no step open.
        _open = _open == index ? null : index;
    }

    /// <summary>
    /// Sigue con el paso que viene. El último es el de la cantidad, que no es
    /// un paso: si no queda otro grupo, el diálogo deja de estar abierto a uno.
    /// </summary>
    private void Next(int index)
    {
        // Leaving a step with `Next` also counts as visiting it. After the last group no step is
        // open.
        _visited.Add(Groups[index].Id);
        _open = index + 1 < Groups.Count ? index + 1 : null;
    }

    /// <summary>
    /// Pasa al paso de abajo cuando éste ya está lleno: las dos mitades
    /// elegidas, o el máximo de opciones del grupo.
    /// </summary>
    private void AdvanceIfComplete(ModifierGroupDto group)
    {
        var index = Groups.ToList().IndexOf(group);
        // A halves group is complete when `Satisfied` says so. Any other group is complete once
        // its count reaches `MaxSelect`.
        var complete = group.Id == _halvesGroup ? Satisfied(group) : Count(group) >= group.MaxSelect;
        // The last group never auto-advances and stays open.
        if (complete && index + 1 < Groups.Count) Next(index);
    }

    /// <summary>
    /// Entre entera y mitad y mitad no hay cantidad «un poco partido»: o se cobra
    /// la opción completa o se corta el producto por la mitad, y en cualquiera de
    /// los dos casos las mitades son dos de las mismas opciones del grupo.
    /// </summary>
    private void SetHalves(ModifierGroupDto group, bool halves)
    {
        _error = null;
        if (halves)
        {
            // La opción que ya estaba elegida pasa a ser la primera mitad.
            _half[0] = group.Options.FirstOrDefault(o => _counts.GetValueOrDefault(o.Id) > 0)?.Id;
            // The second half always starts empty, so staff must pick it explicitly.
            _half[1] = null;
            // The halves group's whole-item counts are dropped here. While in halves they are not
            // counted by `Count` and are not sent in `Accept`'s option list. The halves travel
            // separately.
            foreach (var option in group.Options) _counts.Remove(option.Id);
            _halvesGroup = group.Id;
            return;
        }

        // Going back to whole turns the first half into a single pick with count 1, and the second
        // half is discarded. If no first half was chosen, the group ends up with no pick.
        if (_halvesGroup == group.Id && _half[0] is { } first) _counts[first] = 1;
        _halvesGroup = null;
        _half[0] = _half[1] = null;
    }

    private void PickHalf(ModifierGroupDto group, int half, Guid option)
    {
        _error = null;
        // Tapping the option already in this half clears that half. The option held by the other
        // half is disabled in the view, so both halves never hold the same option through the UI.
        _half[half] = _half[half] == option ? null : option;
        AdvanceIfComplete(group);
    }

    private void Pick(ModifierGroupDto group, ModifierOptionDto option)
    {
        _error = null;
        var count = _counts.GetValueOrDefault(option.Id);

        if (!Repeats(group))
        {
            // Si la opción no se repite, tocarla otra vez la quita.
            if (count > 0) { _counts.Remove(option.Id); return; }

            // En un grupo de una sola elección, el toque reemplaza a la anterior:
            // es la voluntad del camarero, no un desborde que regañar.
            if (group.MaxSelect == 1)
                foreach (var other in group.Options) _counts.Remove(other.Id);
            else if (Count(group) >= group.MaxSelect)
            {
                // In a non-repeating group with `MaxSelect` above 1, a new pick at the limit is
                // refused. Existing picks are kept.
                _error = $"En «{group.Name}» se pueden elegir máximo {group.MaxSelect}.";
                return;
            }
            _counts[option.Id] = 1;
        }
        else
        {
            // Para agregar otra, la que se quiere quitar se baja con el «−».
            if (Count(group) >= group.MaxSelect)
            {
                _error = $"En «{group.Name}» se pueden elegir máximo {group.MaxSelect}. Quite una con «−» para cambiarla.";
                return;
            }
            // Repeating options add one per tap, up to the group's `MaxSelect` counted across all
            // its options.
            _counts[option.Id] = count + 1;
        }

        AdvanceIfComplete(group);
    }

    private void Less(ModifierOptionDto option)
    {
        _error = null;
        var count = _counts.GetValueOrDefault(option.Id);
        // A count falling to zero removes the key. `_counts` therefore holds only positive counts,
        // which `Summary` and `Accept` rely on.
        if (count <= 1) _counts.Remove(option.Id);
        else _counts[option.Id] = count - 1;
    }

    private void Accept()
    {
        // Un paso que no cumple no cierra: el diálogo abre el paso incompleto
        // y le dice qué falta.
        if (Groups.FirstOrDefault(g => !Satisfied(g)) is { } incomplete)
        {
            // This opens the first unsatisfied group in `Groups` order. The message names what it
            // lacks: both halves, one option, or `MinSelect` options.
            _open = Groups.ToList().IndexOf(incomplete);
            _error = incomplete.Id == _halvesGroup ? "Elija el sabor de cada mitad en «" + incomplete.Name + "»."
                : incomplete.MinSelect == 1 ? "Elija una opción de «" + incomplete.Name + "»."
                : $"Elija {incomplete.MinSelect} opciones de «{incomplete.Name}».";
            return;
        }

        // Quantity is checked here as well as by the stepper's `Min`, because `ValueChanged`
        // writes `_quantity` directly. It runs after the step check, so step errors show first.
        if (_quantity <= 0) { _error = "La cantidad debe ser mayor que cero."; return; }

        // La cantidad de cada opción se lleva repetida. Y si es mitad y mitad,
        // se llevan las dos mitades.
        var halves = _halvesGroup is null ? null : new List<Guid> { _half[0]!.Value, _half[1]!.Value };
        // This expands each count into repeated ids, e.g. {A: 2, B: 1} gives [A, A, B]. The list
        // follows the dictionary's enumeration order. It never holds options of the halves group,
        // because `SetHalves` removed their counts.
        var chosen = _counts.SelectMany(c => Enumerable.Repeat(c.Key, c.Value)).ToList();
        MudDialog.Close(DialogResult.Ok(new AddOrderItemRequest(
            Product.Id, _quantity, chosen, _note, halves)));
    }

    // ---------------- vista ----------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per call site, so Blazor's diff can match elements
        // between renders. Code inside loops reuses the same numbers on every pass. Keep them
        // constant and increasing within each builder; don't compute them.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nx-msteps");
        for (var i = 0; i < Groups.Count; i++)
        {
            // C# shares one `for` variable across all iterations, so the lambdas below capture
            // this per-iteration copy. Capturing `i` would make every handler see `Groups.Count`.
            var index = i;
            var group = Groups[i];
            var open = _open == index;
            var halves = group.Id == _halvesGroup;
            // A group with picks or in halves mode shows as done once `Satisfied` holds. An
            // optional group with nothing picked shows as done only after it has been visited.
            var done = Satisfied(group) && (Count(group) > 0 || halves || _visited.Contains(group.Id));

            builder.OpenElement(2, "section");
            builder.AddAttribute(3, "class", "nx-mstep " + KindClass(group) + " " + (open ? "open" : "") + " " + (done ? "done" : ""));

            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "nx-mstep-head");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(index)));
            builder.AddAttribute(8, "aria-expanded", open ? "true" : "false");

            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "nx-mstep-n");
            // A done step that is closed shows a check mark instead of its number.
            if (done && !open)
            {
                builder.OpenComponent<MudIcon>(11);
                builder.AddComponentParameter(12, "Icon", CheckIcon);
                builder.AddComponentParameter(13, "Size", Size.Small);
                builder.CloseComponent();
            }
            else
            {
                builder.AddContent(14, index + 1);
            }
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n");

            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "nx-mstep-main");
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "nx-mstep-title");
            builder.AddContent(20, group.Name);
            builder.AddMarkupContent(21, "\n");
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "nx-mstep-kind");
            builder.OpenComponent<MudIcon>(24);
            builder.AddComponentParameter(25, "Icon", KindIcon(group));
            builder.AddComponentParameter(26, "Size", Size.Small);
            builder.CloseComponent();
            builder.AddContent(27, KindName(group));
            builder.CloseElement();
            builder.CloseElement();
            // The summary is shown only while the step is closed.
            if (!open)
            {
                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "nx-mstep-summary");
                builder.AddContent(30, Summary(group));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(31, "\n");

            builder.OpenElement(32, "span");
            // The "req" class marks the rule while the group does not pass `Satisfied`.
            builder.AddAttribute(33, "class", "nx-mstep-rule " + (Satisfied(group) ? "" : "req"));
            builder.AddContent(34, halves ? HalvesRule(group) : RestaurantUi.Rule(group));
            builder.CloseElement();
            builder.CloseElement();

            if (open)
            {
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "nx-mstep-body");

                // The whole/halves switch appears only for groups that allow halves.
                if (group.AllowsHalves)
                {
                    builder.OpenComponent<NxSegmented<bool>>(37);
                    builder.AddComponentParameter(38, "Items", WholeOrHalves);
                    builder.AddComponentParameter(39, "Value", halves);
                    builder.AddComponentParameter(40, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => SetHalves(group, v)));
                    builder.AddComponentParameter(41, "Label", group.Name + ": entera o mitad y mitad");
                    builder.AddComponentParameter(42, "Class", "nx-mod-halves-switch");
                    builder.CloseComponent();
                }

                if (halves)
                {
                    for (var h = 0; h < 2; h++)
                    {
                        // This is a per-iteration copy for the same reason as `index`. Without it,
                        // both halves' buttons would write to `_half[2]`.
                        var half = h;
                        builder.OpenElement(43, "div");
                        builder.AddAttribute(44, "class", "nx-mod-half");
                        builder.OpenElement(45, "span");
                        builder.AddAttribute(46, "class", "nx-mod-half-label");
                        builder.AddContent(47, half == 0 ? "1.ª mitad" : "2.ª mitad");
                        builder.CloseElement();
                        builder.AddMarkupContent(48, "\n");
                        builder.OpenElement(49, "div");
                        builder.AddAttribute(50, "class", "nx-opts");
                        foreach (var option in group.Options.Where(o => o.IsActive))
                        {
                            var takenByOther = _half[1 - half] == option.Id;
                            builder.OpenElement(51, "div");
                            builder.AddAttribute(52, "class", "nx-opt " + (_half[half] == option.Id ? "on" : ""));
                            builder.OpenElement(53, "button");
                            builder.AddAttribute(54, "type", "button");
                            builder.AddAttribute(55, "class", "pick");
                            builder.AddAttribute(56, "disabled", takenByOther);
                            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickHalf(group, half, option.Id)));
                            builder.OpenElement(58, "span");
                            builder.AddAttribute(59, "class", "name");
                            builder.AddMarkupContent(60, "½ ");
                            builder.AddContent(61, option.Name);
                            builder.CloseElement();
                            // The price is shown only when it is positive.
                            if (option.Price > 0)
                            {
                                builder.OpenElement(62, "small");
                                builder.AddContent(63, "+");
                                builder.AddContent(64, PosState.Money(option.Price));
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.OpenElement(65, "div");
                    builder.AddAttribute(66, "class", "nx-opts");
                    foreach (var option in group.Options.Where(o => o.IsActive))
                    {
                        var count = _counts.GetValueOrDefault(option.Id);
                        builder.OpenElement(67, "div");
                        builder.AddAttribute(68, "class", "nx-opt " + (count > 0 ? "on" : ""));
                        builder.OpenElement(69, "button");
                        builder.AddAttribute(70, "type", "button");
                        builder.AddAttribute(71, "class", "pick");
                        builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(group, option)));

                        // A choose option shows a check only when it is picked in a non-repeating
                        // group. Repeating groups show the × count instead.
                        var sign = group.Kind switch
                        {
                            ModifierKindDto.Add => AddIcon,
                            ModifierKindDto.Remove => BlockIcon,
                            _ => count > 0 && !Repeats(group) ? CheckIcon : null
                        };
                        if (sign is not null)
                        {
                            builder.OpenComponent<MudIcon>(73);
                            builder.AddComponentParameter(74, "Icon", sign);
                            builder.AddComponentParameter(75, "Size", Size.Small);
                            builder.AddComponentParameter(76, "Class", "sign");
                            builder.CloseComponent();
                        }

                        builder.OpenElement(77, "span");
                        builder.AddAttribute(78, "class", "name");
                        builder.AddContent(79, RestaurantUi.OptionText(group, option));
                        builder.CloseElement();
                        if (option.Price > 0)
                        {
                            builder.OpenElement(80, "small");
                            builder.AddContent(81, "+");
                            builder.AddContent(82, PosState.Money(option.Price));
                            builder.CloseElement();
                        }
                        builder.CloseElement();

                        // The count and the "−" button exist only for repeating groups.
                        // Non-repeating picks are cleared by tapping again.
                        if (count > 0 && Repeats(group))
                        {
                            builder.OpenElement(83, "span");
                            builder.AddAttribute(84, "class", "times");
                            builder.AddMarkupContent(85, "×");
                            builder.AddContent(86, count);
                            builder.CloseElement();
                            builder.AddMarkupContent(87, "\n");
                            builder.OpenElement(88, "button");
                            builder.AddAttribute(89, "type", "button");
                            builder.AddAttribute(90, "class", "less");
                            builder.AddAttribute(91, "aria-label", "Quitar una de " + option.Name);
                            builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Less(option)));
                            builder.OpenComponent<MudIcon>(93);
                            builder.AddComponentParameter(94, "Icon", RemoveIcon);
                            builder.AddComponentParameter(95, "Size", Size.Small);
                            builder.CloseComponent();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // The last group has no Next button; the quantity block follows it.
                if (index < Groups.Count - 1)
                {
                    // "Nada, siguiente" is shown only for an optional group that is empty and not
                    // in halves.
                    var nextText = Count(group) == 0 && !halves && group.MinSelect == 0 ? "Nada, siguiente" : "Siguiente";
                    builder.OpenElement(96, "div");
                    builder.AddAttribute(97, "class", "nx-mstep-next");
                    builder.OpenComponent<MudButton>(98);
                    builder.AddComponentParameter(99, "Size", Size.Small);
                    builder.AddComponentParameter(100, "Variant", Variant.Text);
                    builder.AddComponentParameter(101, "Color", Color.Primary);
                    builder.AddComponentParameter(102, "EndIcon", ArrowDownIcon);
                    builder.AddComponentParameter(103, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Next(index)));
                    builder.AddAttribute(104, "ChildContent", (RenderFragment)(b => b.AddContent(0, nextText)));
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(105, "\n");

        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "nx-mstep-final");
        builder.OpenComponent<QuantityStepper>(108);
        builder.AddComponentParameter(109, "Label", Product.AllowsFraction ? "Cantidad (kg, l…)" : "Cantidad");
        // Fractional products step by 0.1 with a minimum of 0.001. Other products step by 1 with a
        // minimum of 1.
        builder.AddComponentParameter(110, "Step", Product.AllowsFraction ? 0.1m : 1m);
        builder.AddComponentParameter(111, "Min", Product.AllowsFraction ? 0.001m : 1m);
        builder.AddComponentParameter(112, "Value", _quantity);
        builder.AddComponentParameter(113, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => _quantity = v));
        builder.CloseComponent();
        builder.AddMarkupContent(114, "\n");
        builder.OpenComponent<MudTextField<string>>(115);
        builder.AddComponentParameter(116, "Variant", Variant.Outlined);
        builder.AddComponentParameter(117, "Margin", Margin.Dense);
        builder.AddComponentParameter(118, "Class", "mt-3");
        builder.AddComponentParameter(119, "Label", "Nota para cocina");
        builder.AddComponentParameter(120, "MaxLength", 200);
        builder.AddComponentParameter(121, "Placeholder", "Sin sal, para compartir…");
        builder.AddComponentParameter(122, "Value", _note);
        builder.AddComponentParameter(123, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _note = v));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(124, "\n");

        builder.OpenComponent<ErrorNotice>(125);
        builder.AddComponentParameter(126, "Message", _error);
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Class", "mr-auto ml-2");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(0, "b");
            // The line total is the unit total times the quantity, e.g. 22 × 2 = 44, or 22 × 0.5 =
            // 11 for a fractional product.
            b.AddContent(1, PosState.Money(UnitTotal * _quantity));
            b.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");

        builder.OpenComponent<MudButton>(4);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Cancelar")));
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\n");

        builder.OpenComponent<MudButton>(8);
        builder.AddComponentParameter(9, "Variant", Variant.Filled);
        builder.AddComponentParameter(10, "Color", Color.Primary);
        builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Accept));
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Agregar")));
        builder.CloseComponent();
    }
}
