/*
 * Shows an editable restaurant floor plan: it loads the floor, zones and tables from the
 * restaurant client, then draws the selected zone's tables as percentage-positioned boxes inside
 * one canvas element. Once the canvas exists, a JavaScript module is imported and handed the
 * canvas plus a .NET reference, so the script can call TableMoved to persist drags and resizes.
 * Zone and table dialogs reload all data when confirmed. The selected zone in _zone decides which
 * tables render, which zone can be edited and whether a new table can be added. DisposeAsync
 * releases the .NET reference and the module.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

[Route("/restaurante/plano")]
[RequirePermission("settings.manage")]
public class FloorEditor : ComponentBase, IAsyncDisposable
{
    private const string AddIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string EditIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 17.46v3.04c0 .28.22.5.5.5h3.04c.13 0 .26-.05.35-.15L17.81 9.94l-3.75-3.75L3.15 17.1c-.1.1-.15.22-.15.36zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";

    private FloorDto? _floor;
    private List<ZoneDto> _zones = new();
    private List<TableDto> _tables = new();
    /// <summary>
    /// Selected zone id; Guid.Empty means no zone exists, which disables "Nueva mesa".
    /// </summary>
    private Guid _zone;

    private ElementReference _canvas;
    private IJSObjectReference? _module;
    private DotNetObjectReference<FloorEditor>? _ref;
    /// <summary>
    /// Set once enableFloorEditor has run, so the script is wired a single time for this component.
    /// </summary>
    private bool _wired;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private IRestaurantClient Rest { get; set; } = null!;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            _floor = await Rest.GetFloorAsync();
            _tables = (await Rest.GetTablesAsync()).ToList();
            _zones = (await Rest.GetZonesAsync()).ToList();

            // Keeps the current selection if that zone still exists after a reload; otherwise it
            // falls back to the first zone, or Guid.Empty when there are none.
            if (_zones.All(z => z.Id != _zone))
            {
                _zone = _zones.FirstOrDefault()?.Id ?? Guid.Empty;
            }
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // While _floor is null the skeleton is rendered instead of the canvas, so _canvas has no
        // Id yet; wiring waits for the first render that contains the canvas rather than relying
        // on firstRender.
        if (_floor is null || _wired || string.IsNullOrEmpty(_canvas.Id))
        {
            return;
        }

        // The ??= assignments reuse an existing module and reference instead of importing or
        // creating them again.
        _module ??= await Js.InvokeAsync<IJSObjectReference>("import", "./_content/Lanverex.UI/lanverex.js");
        _ref ??= DotNetObjectReference.Create(this);
        await _module.InvokeVoidAsync("enableFloorEditor", _canvas, _ref);
        _wired = true;
    }

    private void ZoneChanged(Guid zone) => _zone = zone;

    /// <summary>
    /// The editor script reports a moved or resized table. Persist it, and update the local copy
    /// in place so the next drag starts from where the table actually is.
    /// </summary>
    [JSInvokable]
    public async Task TableMoved(string id, decimal x, decimal y, decimal width, decimal height)
    {
        try
        {
            // Only ApiException is caught below; an id that is not a valid Guid makes Guid.Parse
            // throw FormatException to the caller.
            TableDto updated = await Rest.MoveTableAsync(
                Guid.Parse(id),
                new MoveTableRequest(x, y, width, height));

            // If the table is no longer in the local list (for example after a reload), the
            // server's copy is simply not stored.
            int index = _tables.FindIndex(t => t.Id == updated.Id);
            if (index >= 0)
            {
                _tables[index] = updated;
            }
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Warning);
        }

        // The method is entered from JS interop, so the re-render is marshalled through
        // InvokeAsync; it runs whether or not the save succeeded.
        await InvokeAsync(StateHasChanged);
    }

    private async Task EditZoneAsync(ZoneDto? zone)
    {
        DialogResult? result = await (await Dialogs.ShowAsync<ZoneDialog>(
                zone is null ? "Nueva zona" : $"Zona {zone.Name}",
                new DialogParameters<ZoneDialog> { { x => x.Zone, zone } },
                new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true }))
            .Result;

        if (result is { Canceled: false })
        {
            await LoadAsync();
            // This overrides the choice LoadAsync made: a ZoneDto returned by the dialog, such as
            // a newly created zone, becomes selected; otherwise the first zone is selected, or
            // Guid.Empty.
            _zone = (result.Data as ZoneDto)?.Id ?? _zones.FirstOrDefault()?.Id ?? Guid.Empty;
        }
    }

    private async Task EditTableAsync(TableDto? table)
    {
        DialogResult? result = await (await Dialogs.ShowAsync<TableDialog>(
                table is null ? "Nueva mesa" : $"Mesa {table.Name}",
                new DialogParameters<TableDialog>
                {
                    { x => x.Table, table },
                    { x => x.Zones, _zones },
                    { x => x.ZoneId, _zone },
                    {
                        x => x.NextNumber,
                        _tables
                            .Where(t => t.IsActive)
                            .Select(t => int.TryParse(t.Name, out int n) ? n : 0)
                            .DefaultIfEmpty(0)
                            .Max() + 1
                    }
                },
                new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true }))
            .Result;

        if (result is { Canceled: false })
        {
            await LoadAsync();
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point as '.', so 12.5 becomes "12.5%" and not "12,5%",
    /// which CSS would reject.
    /// </summary>
    private static string Pct(decimal v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Sequence numbers are fixed per call site, and loop bodies reuse the same numbers on each
    /// iteration, which lets the renderer diff elements consistently.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Plano de mesas");
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n");

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Plano de mesas");
        builder.AddComponentParameter(5, "Subtitle", "Arrastre las mesas para ubicarlas como en el local.");
        builder.AddComponentParameter(6, "Permission", "settings.manage");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudButton>(8);
            header.AddComponentParameter(9, "Variant", Variant.Outlined);
            header.AddComponentParameter(10, "StartIcon", AddIcon);
            header.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditZoneAsync(null)));
            header.AddAttribute(12, "ChildContent", (RenderFragment)(b => b.AddContent(13, "Nueva zona")));
            header.CloseComponent();
            header.AddMarkupContent(14, "\n    ");

            header.OpenComponent<MudButton>(15);
            header.AddComponentParameter(16, "Variant", Variant.Filled);
            header.AddComponentParameter(17, "Color", Color.Primary);
            header.AddComponentParameter(18, "StartIcon", AddIcon);
            header.AddComponentParameter(19, "Disabled", _zone == Guid.Empty);
            header.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditTableAsync(null)));
            header.AddAttribute(21, "ChildContent", (RenderFragment)(b => b.AddContent(22, "Nueva mesa")));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // A skeleton remains if the first load failed, because _floor is then never set.
        if (_floor is null)
        {
            builder.OpenComponent<MudSkeleton>(23);
            builder.AddComponentParameter(24, "Height", "420px");
            builder.AddComponentParameter(25, "SkeletonType", SkeletonType.Rectangle);
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "nx-floor-toolbar");

        builder.OpenComponent<MudChipSet<Guid>>(28);
        builder.AddComponentParameter(29, "SelectedValue", _zone);
        // ZoneChanged only stores the id; the re-render after the callback filters the tables and
        // moves the filled chip.
        builder.AddComponentParameter(30, "SelectedValueChanged", EventCallback.Factory.Create<Guid>(this, ZoneChanged));
        builder.AddComponentParameter(31, "SelectionMode", SelectionMode.SingleSelection);
        builder.AddComponentParameter(32, "CheckMark", false);
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(chips =>
        {
            foreach (ZoneDto z in _zones)
            {
                chips.OpenComponent<MudChip<Guid>>(34);
                chips.AddComponentParameter(35, "Value", z.Id);
                chips.AddComponentParameter(36, "Color", (Color?)Color.Primary);
                chips.AddComponentParameter(37, "Variant", (Variant?)(z.Id == _zone ? Variant.Filled : Variant.Outlined));
                chips.AddAttribute(38, "ChildContent", (RenderFragment)(b =>
                {
                    b.AddContent(39, z.Name);
                    // Inactive zones stay selectable but are marked in their label.
                    b.AddContent(40, z.IsActive ? "" : " (inactiva)");
                }));
                chips.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Null when there are no zones, in which case no edit button is shown.
        ZoneDto? current = _zones.FirstOrDefault(z => z.Id == _zone);
        if (current is not null)
        {
            builder.OpenComponent<MudButton>(41);
            builder.AddComponentParameter(42, "Size", Size.Small);
            builder.AddComponentParameter(43, "StartIcon", EditIcon);
            builder.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditZoneAsync(current)));
            builder.AddAttribute(45, "ChildContent", (RenderFragment)(b => b.AddContent(46, "Editar zona")));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.AddMarkupContent(47, "\n    ");

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "nx-floor editing");
        // The captured reference fills _canvas, whose Id OnAfterRenderAsync checks before wiring
        // the script.
        builder.AddElementReferenceCapture(50, value => _canvas = value);

        // Only the selected zone's tables are drawn; with _zone empty the canvas stays empty.
        foreach (TableDto t in _tables.Where(t => t.ZoneId == _zone))
        {
            // Shapes other than Round and Bar add no shape class.
            string shape = t.Shape == TableShapeKind.Round ? "round" : t.Shape == TableShapeKind.Bar ? "bar" : "";

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "nx-table free " + shape + " " + (t.IsActive ? "" : "inactive"));
            // Holds the table Guid in the DOM; TableMoved receives an id as a string and parses it
            // as a Guid.
            builder.AddAttribute(53, "data-table-id", t.Id);
            // Position and size are percentages of the canvas, taken directly from the stored X,
            // Y, Width and Height.
            builder.AddAttribute(54, "style", $"left:{Pct(t.X)};top:{Pct(t.Y)};width:{Pct(t.Width)};height:{Pct(t.Height)}");
            builder.AddAttribute(55, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditTableAsync(t)));

            builder.OpenComponent<TableFigure>(56);
            builder.AddComponentParameter(57, "Seats", t.Seats);
            builder.AddComponentParameter(58, "Shape", t.Shape);
            builder.AddComponentParameter(59, "Width", t.Width);
            builder.AddComponentParameter(60, "Height", t.Height);
            builder.AddAttribute(61, "ChildContent", (RenderFragment)(figure =>
            {
                figure.OpenElement(62, "span");
                figure.AddAttribute(63, "class", "nx-table-name");
                figure.AddContent(64, t.Name);
                figure.CloseElement();
                figure.AddMarkupContent(65, "\n                    ");
                figure.OpenElement(66, "span");
                figure.AddAttribute(67, "class", "nx-table-info");
                figure.AddContent(68, t.Seats);
                figure.AddContent(69, " puestos");
                figure.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(70, "\n                ");

            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "type", "button");
            builder.AddAttribute(73, "class", "nx-table-edit");
            builder.AddAttribute(74, "aria-label", "Editar mesa " + t.Name);
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditTableAsync(t)));
            // Keeps a pointerdown on the pencil from bubbling to the table or canvas, so handlers
            // there do not receive that press.
            builder.AddEventStopPropagationAttribute(76, "onpointerdown", true);
            builder.OpenComponent<MudIcon>(77);
            builder.AddComponentParameter(78, "Icon", EditIcon);
            builder.AddComponentParameter(79, "Style", "font-size:16px");
            builder.CloseComponent();
            builder.CloseElement();

            // Static handle in the bottom-right corner, matching the hint text about resizing.
            builder.AddMarkupContent(80, "\n                <span class=\"nx-resize\" aria-hidden=\"true\"></span>");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(81, "\n    ");

        builder.OpenComponent<MudText>(82);
        builder.AddComponentParameter(83, "Typo", Typo.caption);
        builder.AddComponentParameter(84, "Class", "nx-text-muted");
        builder.AddAttribute(85, "ChildContent", (RenderFragment)(b =>
            b.AddMarkupContent(86, "Doble clic o el lápiz para editar una mesa. La esquina inferior derecha cambia su tamaño.")));
        builder.CloseComponent();
    }

    /// <summary>
    /// The .NET reference is disposed first; disposing the module can throw JSDisconnectedException
    /// when the circuit has already closed, which is swallowed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _ref?.Dispose();
        if (_module is not null)
        {
            try
            {
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // The circuit can be gone already.
            }
        }
    }
}
