/*
 * Renders a dialog that edits one restaurant table or, when no table is passed, creates either one
 * table or a numbered batch of tables. OnInitializedAsync copies the parameters into private
 * fields and loads the waiter options. The render methods bind inputs to those fields, and
 * SaveAsync sends them to the restaurant client and closes the dialog with the returned result.
 * The whole tree is built in code through BuildRenderTree, with small static helpers for grid
 * items, toggle options and select options.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>
/// A null Table means create mode, which shows the single/batch toggle and hides the delete button.
/// A non-null Table means edit mode, and the form fields are seeded from it.
/// </summary>
public class TableDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog host. Calling Close or Cancel on it ends the
    /// dialog and returns the result to the code that opened it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private IWaitersClient Waiters { get; set; } = null!;
    [Inject] private IRestaurantClient Rest { get; set; } = null!;

    [Parameter] public TableDto? Table { get; set; }
    [Parameter] public IReadOnlyList<ZoneDto> Zones { get; set; } = Array.Empty<ZoneDto>();
    /// <summary>
    /// ZoneId is only the starting zone. When Table is set, its own ZoneId replaces it during
    /// initialization.
    /// </summary>
    [Parameter] public Guid ZoneId { get; set; }
    /// <summary>
    /// Seeds the first number of a batch and is raised to at least 1. For example, 0 becomes 1.
    /// </summary>
    [Parameter] public int NextNumber { get; set; } = 1;

    /// <summary>
    /// Working copies of the form. Parameters are read once at initialization, and edits go only to
    /// these fields until SaveAsync sends them.
    /// </summary>
    private string _name = "";
    private int _seats = 4;
    private Guid _zone;
    private TableShapeKind _shape = TableShapeKind.Square;
    private bool _active = true;
    private string? _error;

    // Alta en bloque: varias mesas de una pasada — "#1"..."#N" o "T1"..."TN".
    private bool _bulk;
    private string _prefix = "";
    private int _start = 1;
    private int _count = 10;
    /// <summary>
    /// True while a save request is running. It disables the primary button, and the finally block
    /// in SaveAsync clears it on every outcome.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// If this list stays empty, the waiter select is not rendered and the zone select widens to
    /// the full row.
    /// </summary>
    private IReadOnlyList<WaiterOptionDto> _waiters = Array.Empty<WaiterOptionDto>();
    /// <summary>
    /// Null means no waiter is proposed for the table.
    /// </summary>
    private Guid? _waiter;

    protected override async Task OnInitializedAsync()
    {
        // Set before the Table check so that edit mode overrides it with the table's own zone.
        _zone = ZoneId;
        _start = Math.Max(NextNumber, 1);
        if (Table is not null)
        {
            _name = Table.Name;
            _seats = Table.Seats;
            _zone = Table.ZoneId;
            _shape = Table.Shape;
            _active = Table.IsActive;
            _waiter = Table.WaiterId;
        }

        try
        {
            // Users with the waiters.manage permission get the full list, filtered to active
            // waiters plus the one already assigned. This keeps an inactive waiter selectable on a
            // table that still points to that waiter. Other users get the POS list as returned.
            _waiters = Session.Has("waiters.manage")
                ? (await Waiters.GetWaitersAsync())
                    .Where(w => w.IsActive || w.Id == _waiter)
                    .Select(w => new WaiterOptionDto(w.Id, w.Code, w.Name, w.HasPin)).ToList()
                : (await Waiters.GetPosWaitersAsync()).Waiters;
        }
        catch (ApiException)
        {
            _waiters = Array.Empty<WaiterOptionDto>(); // el campo no es crítico
        }
    }

    /// <summary>
    /// Text for the batch summary. The prefix is trimmed and upper-cased, and the count is clamped
    /// to 1..100. Up to four names are listed in full: prefix T, start 5, count 3 gives "T5, T6,
    /// T7". Count 10 gives "T5, T6 … T14".
    /// </summary>
    private string Preview
    {
        get
        {
            var prefix = (_prefix ?? "").Trim().ToUpperInvariant();
            var n = Math.Clamp(_count, 1, 100);
            if (n <= 4) return string.Join(", ", Enumerable.Range(_start, n).Select(v => $"{prefix}{v}"));
            return $"{prefix}{_start}, {prefix}{_start + 1} … {prefix}{_start + n - 1}";
        }
    }

    private async Task SaveAsync()
    {
        // Clears the previous error so that a retry does not show a stale message.
        _error = null;
        _saving = true;
        // Only ApiException is caught. Its message is shown through ErrorNotice below the fields,
        // and the dialog stays open so the user can correct the input and try again.
        try
        {
            if (_bulk)
            {
                // In batch mode the name and active flag are not sent. The request carries the
                // prefix, start and count as typed, and whatever CreateTablesAsync returns becomes
                // the dialog result.
                var made = await Rest.CreateTablesAsync(new BulkTablesRequest(_zone, _prefix, _start, _count, _seats, _shape, _waiter));
                MudDialog.Close(DialogResult.Ok(made));
                return;
            }
            // Table?.Id is null in create mode and the existing id in edit mode. The same call
            // therefore serves both cases, and the saved table becomes the dialog result.
            var saved = await Rest.SaveTableAsync(Table?.Id,
                new SaveTableRequest(_zone, _name ?? "", _seats, _shape, _active, _waiter));
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _saving = false; }
    }

    /// <summary>
    /// Passes content and actions as two separate fragments so that MudDialog places them in its
    /// body and its action area.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenComponent<DirtyGuard>(0);
        b.CloseComponent();
        // The single/batch toggle appears only when creating. Editing always works on exactly one
        // table.
        if (Table is null)
        {
            b.OpenComponent<MudToggleGroup<bool>>(1);
            b.AddComponentParameter(2, "Color", Color.Primary);
            b.AddComponentParameter(3, "Size", Size.Small);
            b.AddComponentParameter(4, "Class", "mb-3");
            b.AddComponentParameter(5, "FixedContent", true);
            b.AddComponentParameter(6, "Value", _bulk);
            // Flipping _bulk changes what RenderFields shows and what the primary button says on
            // the next render.
            b.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _bulk = v));
            // The items use base sequence numbers 0 and 10 because ToggleItem adds up to 2 to its
            // base.
            b.AddComponentParameter(8, "ChildContent", (RenderFragment)(items =>
            {
                ToggleItem(items, 0, false, "Una mesa");
                ToggleItem(items, 10, true, "Varias mesas");
            }));
            b.CloseComponent();
        }
        b.OpenComponent<MudGrid>(9);
        b.AddComponentParameter(10, "Spacing", 2);
        b.AddComponentParameter(11, "ChildContent", (RenderFragment)RenderFields);
        b.CloseComponent();
        b.OpenComponent<ErrorNotice>(12);
        b.AddComponentParameter(13, "Message", _error);
        b.CloseComponent();
    }

    /// <summary>
    /// Batch mode shows prefix, start, count and seats, while single mode shows name and seats.
    /// Zone, waiter and shape are shared by both. The Active switch is reached only in single mode,
    /// because batch mode returns after its summary.
    /// </summary>
    private void RenderFields(RenderTreeBuilder b)
    {
        if (_bulk)
        {
            // Item bases step by 10 because Item itself uses base+1 to base+3. Every Item call in
            // a builder therefore needs a distinct base.
            Item(b, 0, 4, c =>
            {
                c.OpenComponent<MudTextField<string>>(0);
                c.AddComponentParameter(1, "Variant", Variant.Outlined);
                c.AddComponentParameter(2, "Margin", Margin.Dense);
                c.AddComponentParameter(3, "Label", "Prefijo (opcional)");
                c.AddComponentParameter(4, "Placeholder", "T → T1, T2");
                c.AddComponentParameter(5, "MaxLength", 8);
                c.AddComponentParameter(6, "Class", "nx-upper");
                c.AddComponentParameter(7, "Immediate", true);
                c.AddComponentParameter(8, "Value", _prefix);
                c.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _prefix = v));
                c.CloseComponent();
            });
            // Immediate on start and count makes the summary preview update while the user types,
            // not only on blur.
            Item(b, 10, 4, c => NumberField(c, "Desde el número", 0, 99999, _start, v => _start = v, immediate: true, autoFocus: true));
            Item(b, 20, 4, c => NumberField(c, "Cantidad", 1, 100, _count, v => _count = v, immediate: true));
            Item(b, 30, null, c => NumberField(c, "Puestos de cada mesa", 1, 60, _seats, v => _seats = v));
        }
        else
        {
            Item(b, 40, 6, c =>
            {
                c.OpenComponent<MudTextField<string>>(0);
                c.AddComponentParameter(1, "Variant", Variant.Outlined);
                c.AddComponentParameter(2, "Margin", Margin.Dense);
                c.AddComponentParameter(3, "Label", "Nombre o número");
                c.AddComponentParameter(4, "AutoFocus", true);
                c.AddComponentParameter(5, "MaxLength", 20);
                c.AddComponentParameter(6, "Class", "nx-upper");
                c.AddComponentParameter(7, "Value", _name);
                c.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _name = v));
                c.CloseComponent();
            });
            Item(b, 50, 6, c => NumberField(c, "Puestos", 1, 60, _seats, v => _seats = v));
        }

        // Zone takes half the row next to the waiter select, or the whole row when there are no
        // waiter options.
        Item(b, 60, _waiters.Count > 0 ? 6 : 12, c =>
        {
            c.OpenComponent<MudSelect<Guid>>(0);
            c.AddComponentParameter(1, "Variant", Variant.Outlined);
            c.AddComponentParameter(2, "Margin", Margin.Dense);
            c.AddComponentParameter(3, "Label", "Zona");
            c.AddComponentParameter(4, "Value", _zone);
            c.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<Guid>(this, v => _zone = v));
            c.AddComponentParameter(6, "ChildContent", (RenderFragment)(items =>
            {
                // With an empty Zones list the select has no options, and _zone keeps whatever
                // value it was initialized with.
                foreach (var z in Zones)
                    SelectItem(items, 0, z.Id, z.Name);
            }));
            c.CloseComponent();
        });

        if (_waiters.Count > 0)
        {
            Item(b, 70, 6, c =>
            {
                c.OpenComponent<MudTooltip>(0);
                c.AddComponentParameter(1, "Text", "Se propone al abrir la mesa. Vacío: el mesero que la abra o el que se elija.");
                c.AddComponentParameter(2, "Arrow", true);
                c.AddComponentParameter(3, "Placement", Placement.Start);
                c.AddComponentParameter(4, "RootClass", "d-block");
                c.AddComponentParameter(5, "ChildContent", (RenderFragment)(t =>
                {
                    t.OpenComponent<MudSelect<Guid?>>(0);
                    t.AddComponentParameter(1, "Variant", Variant.Outlined);
                    t.AddComponentParameter(2, "Margin", Margin.Dense);
                    t.AddComponentParameter(3, "Label", "Mesero");
                    t.AddComponentParameter(4, "Clearable", true);
                    t.AddComponentParameter(5, "Placeholder", "Sin mesero asignado");
                    t.AddComponentParameter(6, "Value", _waiter);
                    t.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, v => _waiter = v));
                    t.AddComponentParameter(8, "ChildContent", (RenderFragment)(items =>
                    {
                        // Items are typed Guid? to match the nullable select. Clearing the select
                        // sets _waiter back to null.
                        foreach (var w in _waiters)
                            SelectItem<Guid?>(items, 0, w.Id, w.Name);
                    }));
                    t.CloseComponent();
                }));
                c.CloseComponent();
            });
        }

        Item(b, 80, null, c =>
        {
            // The four shapes map one-to-one onto TableShapeKind values. The selected one is sent
            // unchanged in both single and batch requests.
            c.OpenComponent<MudToggleGroup<TableShapeKind>>(0);
            c.AddComponentParameter(1, "Color", Color.Primary);
            c.AddComponentParameter(2, "Size", Size.Small);
            c.AddComponentParameter(3, "Value", _shape);
            c.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<TableShapeKind>(this, v => _shape = v));
            c.AddComponentParameter(5, "ChildContent", (RenderFragment)(items =>
            {
                ToggleItem(items, 0, TableShapeKind.Square, "Cuadrada");
                ToggleItem(items, 10, TableShapeKind.Round, "Redonda");
                ToggleItem(items, 20, TableShapeKind.Rectangle, "Rectangular");
                ToggleItem(items, 30, TableShapeKind.Bar, "Barra");
            }));
            c.CloseComponent();
        });

        if (_bulk)
        {
            Item(b, 90, null, c =>
            {
                c.OpenComponent<MudAlert>(0);
                c.AddComponentParameter(1, "Severity", Severity.Info);
                c.AddComponentParameter(2, "Dense", true);
                c.AddComponentParameter(3, "NoIcon", true);
                c.AddComponentParameter(4, "ChildContent", (RenderFragment)(a =>
                {
                    a.AddContent(0, "Se crearán ");
                    a.OpenElement(1, "b");
                    a.AddContent(2, _count);
                    a.CloseElement();
                    a.AddContent(3, " mesa");
                    // The "s" is added only when the count is not 1, so a count of 1 reads "1
                    // mesa".
                    a.AddContent(4, _count == 1 ? "" : "s");
                    a.AddContent(5, ": ");
                    a.OpenElement(6, "b");
                    a.AddContent(7, Preview);
                    a.CloseElement();
                    a.AddContent(8, ". Quedan en filas en el plano para arrastrarlas a su lugar.");
                }));
                c.CloseComponent();
            });
            // Stops here, so a batch never gets the Active switch.
            return;
        }

        Item(b, 100, null, c =>
        {
            c.OpenComponent<MudSwitch<bool>>(0);
            c.AddComponentParameter(1, "Color", Color.Primary);
            c.AddComponentParameter(2, "Label", "Activa");
            c.AddComponentParameter(3, "Value", _active);
            c.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _active = v));
            c.CloseComponent();
        });
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        // Delete is offered only for an existing table. After deletion the dialog closes with true
        // as its result instead of a table object.
        if (Table is not null)
        {
            b.OpenComponent<DeleteDialogButton>(0);
            b.AddComponentParameter(1, "Kind", MasterKind.DiningTable);
            b.AddComponentParameter(2, "Id", Table.Id);
            b.AddComponentParameter(3, "Name", "la mesa " + Table.Name);
            b.AddComponentParameter(4, "OnDeleted", EventCallback.Factory.Create(this, () => MudDialog.Close(DialogResult.Ok(true))));
            b.CloseComponent();
        }
        b.OpenComponent<MudButton>(5);
        // Cancel closes the dialog without a result value, leaving the caller's data as it was.
        b.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddComponentParameter(7, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Cancelar")));
        b.CloseComponent();
        b.OpenComponent<MudButton>(8);
        b.AddComponentParameter(9, "Variant", Variant.Filled);
        b.AddComponentParameter(10, "Color", Color.Primary);
        b.AddComponentParameter(11, "Disabled", _saving);
        // Wrapping SaveAsync in an EventCallback re-renders the dialog around its awaits. That
        // re-render is what shows the disabled state and any error.
        b.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        b.AddComponentParameter(13, "ChildContent", (RenderFragment)(c =>
            c.AddContent(0, _bulk ? $"Crear {_count} mesa{(_count == 1 ? "" : "s")}" : "Guardar")));
        b.CloseComponent();
    }

    /// <summary>
    /// Every item is full width on extra-small screens. A non-null sm sets the span out of 12 from
    /// the small breakpoint up, and null leaves the item full width there too.
    /// </summary>
    private static void Item(RenderTreeBuilder b, int seq, int? sm, RenderFragment content)
    {
        b.OpenComponent<MudItem>(seq);
        b.AddComponentParameter(seq + 1, "xs", 12);
        if (sm is not null) b.AddComponentParameter(seq + 2, "sm", sm.Value);
        b.AddComponentParameter(seq + 3, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// An instance method because EventCallback.Factory.Create needs this component as receiver, so
    /// each change re-renders the dialog. The sequence numbers are fixed because each call writes
    /// into its own fragment builder.
    /// </summary>
    private void NumberField(RenderTreeBuilder b, string label, int min, int max, int value, Action<int> set,
        bool immediate = false, bool autoFocus = false)
    {
        b.OpenComponent<MudNumericField<int>>(0);
        b.AddComponentParameter(1, "Variant", Variant.Outlined);
        b.AddComponentParameter(2, "Margin", Margin.Dense);
        b.AddComponentParameter(3, "Label", label);
        b.AddComponentParameter(4, "Min", min);
        b.AddComponentParameter(5, "Max", max);
        if (immediate) b.AddComponentParameter(6, "Immediate", true);
        if (autoFocus) b.AddComponentParameter(7, "AutoFocus", true);
        b.AddComponentParameter(8, "Value", value);
        b.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create(this, set));
        b.CloseComponent();
    }

    /// <summary>
    /// ChildContent is a RenderFragment&lt;bool&gt; whose argument is ignored, so the label text is
    /// the same whether or not the item is selected.
    /// </summary>
    private static void ToggleItem<T>(RenderTreeBuilder b, int seq, T value, string text)
    {
        b.OpenComponent<MudToggleItem<T>>(seq);
        b.AddComponentParameter(seq + 1, "Value", value);
        b.AddComponentParameter(seq + 2, "ChildContent", (RenderFragment<bool>)(_ => c => c.AddContent(0, text)));
        b.CloseComponent();
    }

    /// <summary>
    /// Adds one select option using the same base+1 and base+2 sequence pattern as ToggleItem. The
    /// loops reuse base 0 for every option, since each option is a separate component frame in the
    /// select's child content.
    /// </summary>
    private static void SelectItem<T>(RenderTreeBuilder b, int seq, T value, string text)
    {
        b.OpenComponent<MudSelectItem<T>>(seq);
        b.AddComponentParameter(seq + 1, "Value", value);
        b.AddComponentParameter(seq + 2, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        b.CloseComponent();
    }
}
