/*
 * Razor page that lists modifier groups and opens a dialog to create or edit them, building its
 * markup with a hand-written render tree instead of Razor syntax. On initialization, LoadAsync
 * fetches the groups and then the per-group dish counts into two fields that rendering reads. The
 * table gives each group one row. Clicking the row, the row's edit button or the header's "Nuevo
 * grupo" button goes through EditAsync, which reloads after a non-canceled dialog. The delete
 * button reloads through its OnDeleted callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>Catálogo de grupos de opciones y adiciones (<c>/restaurante/modificadores</c>).</summary>
[RequirePermission("catalog.manage")]
[Route("/restaurante/modificadores")]
public class ModifiersPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private IRestaurantClient Rest { get; set; } = null!;

    /// <summary>
    /// Starts empty, so the render Blazor makes while OnInitializedAsync is still awaiting shows
    /// the table's NoRecordsContent instead of failing on null.
    /// </summary>
    private IReadOnlyList<ModifierGroupDto> _groups = Array.Empty<ModifierGroupDto>();

    /// <summary>Grupo → cuántos platos lo usan.</summary>
    private Dictionary<Guid, int> _uses = new();

    /// <summary>
    /// Blazor renders again once this task completes, so the table shows what LoadAsync stored.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            // Groups are fetched before the counts, so if the second call throws, _groups already
            // holds the new list while _uses keeps its previous counts.
            _groups = await Rest.GetModifierGroupsAsync();
            var uses = await Rest.GetModifierUsesAsync();
            // Copied into a dictionary keyed by group id so each row can look up its count by id.
            _uses = uses.ToDictionary(x => x.Key, x => x.Value);
        }
        catch (ApiException ex)
        {
            // Only ApiException is handled. The message appears as an error snackbar and the
            // fields keep whatever they held before the failing call.
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// A null group means "create": the dialog gets a fixed title and a null Group parameter.
    /// Otherwise the title is the group's name.
    /// </summary>
    private async Task EditAsync(ModifierGroupDto? group)
    {
        var parameters = new DialogParameters<ModifierGroupDialog> { { x => x.Group, group } };
        var dialog = await Dialogs.ShowAsync<ModifierGroupDialog>(
            group is null ? "Nuevo grupo de opciones" : group.Name,
            parameters,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        var result = await dialog.Result;
        // The property pattern is false for a null result as well as for a canceled one, so only a
        // confirmed dialog triggers a reload.
        if (result is { Canceled: false }) await LoadAsync();
    }

    /// <summary>
    /// Sequence numbers are fixed constants per source position so the renderer can match frames
    /// between renders. The header fragment uses 24–42, the row fragment 44–88 and the empty-state
    /// fragment 90–93, which keeps the ranges apart from the attribute numbers 23, 43 and 89 on the
    /// table.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Opciones y adiciones");
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\r\n");

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Opciones y adiciones");
        builder.AddComponentParameter(5, "Subtitle", "Lo que el mesero elige, agrega o quita al pedir un plato.");
        builder.AddComponentParameter(6, "Permission", "catalog.manage");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudButton>(8);
            header.AddComponentParameter(9, "Variant", Variant.Filled);
            header.AddComponentParameter(10, "Color", Color.Primary);
            header.AddComponentParameter(11, "StartIcon", Icons.Material.Rounded.Add);
            header.AddComponentParameter(12, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsync(null)));
            header.AddAttribute(13, "ChildContent", (RenderFragment)(b => b.AddContent(14, "Nuevo grupo")));
            header.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\r\n\r\n");

        builder.OpenComponent<MudTable<ModifierGroupDto>>(16);
        builder.AddComponentParameter(17, "Items", _groups);
        builder.AddComponentParameter(18, "Dense", true);
        builder.AddComponentParameter(19, "Hover", true);
        builder.AddComponentParameter(20, "Elevation", 0);
        builder.AddComponentParameter(21, "Class", "nx-card");
        builder.AddComponentParameter(22, "OnRowClick",
            EventCallback.Factory.Create<TableRowClickEventArgs<ModifierGroupDto>>(this, e => EditAsync(e.Item)));
        builder.AddAttribute(23, "HeaderContent", (RenderFragment)BuildHeader);
        // MudTable calls this template once per item. The outer lambda captures the group and the
        // inner one receives that row's builder.
        builder.AddAttribute(43, "RowTemplate", (RenderFragment<ModifierGroupDto>)(group => row => BuildRow(row, group)));
        // Shown whenever _groups is empty, which includes a failed first load.
        builder.AddAttribute(89, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(90);
            empty.AddComponentParameter(91, "Class", "nx-text-muted");
            empty.AddAttribute(92, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(93,
                "Aún no hay grupos. Créelos desde la ficha de cada plato, pestaña Restaurante. Ejemplo: «Término» para elegir Medio, Tres cuartos o Bien asado.")));
            empty.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The column order here must match the cell order in BuildRow. The last, empty MudTh sits
    /// above the edit and delete buttons.
    /// </summary>
    private static void BuildHeader(RenderTreeBuilder header)
    {
        HeaderCell(header, 24, "Grupo");
        HeaderCell(header, 27, "Regla");
        HeaderCell(header, 30, "En platos");
        HeaderCell(header, 33, "Opciones");
        HeaderCell(header, 36, "Descuenta del inventario");
        HeaderCell(header, 39, "Estado");
        header.OpenComponent<MudTh>(42);
        header.CloseComponent();
    }

    /// <summary>
    /// Each call consumes three sequence numbers: sequence, sequence + 1 and sequence + 2. Callers
    /// therefore step by three, for example 24 uses 24–26 and the next call starts at 27.
    /// </summary>
    private static void HeaderCell(RenderTreeBuilder header, int sequence, string text)
    {
        header.OpenComponent<MudTh>(sequence);
        header.AddAttribute(sequence + 1, "ChildContent", (RenderFragment)(b => b.AddContent(sequence + 2, text)));
        header.CloseComponent();
    }

    private void BuildRow(RenderTreeBuilder row, ModifierGroupDto group)
    {
        row.OpenComponent<MudTd>(44);
        row.AddComponentParameter(45, "DataLabel", "Grupo");
        row.AddAttribute(46, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(47, "b");
            b.AddContent(48, group.Name);
            b.CloseElement();
        }));
        row.CloseComponent();
        row.AddMarkupContent(49, "\r\n        ");

        row.OpenComponent<MudTd>(50);
        row.AddComponentParameter(51, "DataLabel", "Regla");
        row.AddAttribute(52, "ChildContent", (RenderFragment)(b => b.AddContent(53, RestaurantUi.Rule(group))));
        row.CloseComponent();
        row.AddMarkupContent(54, "\r\n        ");

        row.OpenComponent<MudTd>(55);
        row.AddComponentParameter(56, "DataLabel", "En platos");
        row.AddAttribute(57, "ChildContent", (RenderFragment)(b =>
        {
            // Groups absent from _uses get 0, and a zero count is shown as a dash instead of "0".
            var count = _uses.GetValueOrDefault(group.Id);
            b.AddContent(58, count > 0 ? count.ToString() : "—");
        }));
        row.CloseComponent();
        row.AddMarkupContent(59, "\r\n        ");

        row.OpenComponent<MudTd>(60);
        row.AddComponentParameter(61, "DataLabel", "Opciones");
        row.AddAttribute(62, "ChildContent", (RenderFragment)(b =>
        {
            // Lists only active options. A price above zero is appended with N0 formatting, which
            // rounds to whole units and uses the current culture's group separator, for example
            // 2500 becomes "(+2,500)" under en-US.
            var options = group.Options
                .Where(o => o.IsActive)
                .Select(o => o.Price > 0m
                    ? $"{RestaurantUi.OptionText(group, o)} (+{o.Price:N0})"
                    : RestaurantUi.OptionText(group, o));
            // With no active options this joins to an empty string, leaving the cell blank rather
            // than showing a dash.
            b.AddContent(63, string.Join(", ", options));
        }));
        row.CloseComponent();
        row.AddMarkupContent(64, "\r\n        ");

        row.OpenComponent<MudTd>(65);
        row.AddComponentParameter(66, "DataLabel", "Descuenta del inventario");
        row.AddAttribute(67, "ChildContent", (RenderFragment)(b =>
        {
            // Collects the linked product names of active options only, skipping options without a
            // product. Distinct keeps a product shared by several options from repeating.
            var products = group.Options
                .Where(o => o.IsActive && o.ProductName != null)
                .Select(o => o.ProductName!)
                .Distinct()
                .ToList();
            if (products.Count == 0)
            {
                // Added as raw markup so the span's class reaches the page. The early return skips
                // the join below.
                b.AddMarkupContent(68, "<span class=\"nx-text-muted\">—</span>");
                return;
            }
            b.AddContent(69, string.Join(", ", products));
        }));
        row.CloseComponent();
        row.AddMarkupContent(70, "\r\n        ");

        row.OpenComponent<MudTd>(71);
        row.AddComponentParameter(72, "DataLabel", "Estado");
        row.AddAttribute(73, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<StatusChip>(74);
            // Reflects the group's own IsActive flag, independent of the per-option flags used in
            // the other columns.
            b.AddComponentParameter(75, "On", group.IsActive);
            b.AddComponentParameter(76, "OnText", "Activo");
            b.AddComponentParameter(77, "OffText", "Inactivo");
            b.CloseComponent();
        }));
        row.CloseComponent();
        row.AddMarkupContent(78, "\r\n        ");

        row.OpenComponent<MudTd>(79);
        row.AddComponentParameter(80, "Style", "text-align:right; width:96px; white-space:nowrap");
        row.AddAttribute(81, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<EditRowButton>(82);
            // Opens the same dialog path as a row click.
            b.AddComponentParameter(83, "OnClick", EventCallback.Factory.Create(this, () => EditAsync(group)));
            b.CloseComponent();

            b.OpenComponent<DeleteRowButton>(84);
            b.AddComponentParameter(85, "Kind", MasterKind.ModifierGroup);
            b.AddComponentParameter(86, "Id", group.Id);
            b.AddComponentParameter(87, "Name", group.Name);
            // After a deletion LoadAsync refetches both the groups and the counts, so the removed
            // row disappears.
            b.AddComponentParameter(88, "OnDeleted", EventCallback.Factory.Create(this, LoadAsync));
            b.CloseComponent();
        }));
        row.CloseComponent();
    }
}
