/*
 * Page that lists catalog brands in a searchable grid and opens BrandDialog to create, edit or
 * delete them. Data is fetched only when the session holds catalog.manage, and the same check
 * decides whether the toolbar and grid are rendered at all. LoadAsync fills _items and toggles
 * _loading, and Filtered narrows _items by the _search text on every render. EditAsync opens the
 * dialog and calls LoadAsync again when the dialog closes with a non-cancelled result. Deleting
 * from a row button also calls LoadAsync directly, so each change is followed by a full refetch
 * rather than a local update of the list.
 */
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Catalog;

// Mantenimiento de marcas: alta, edición y baja desde una grilla con búsqueda.
[Route("/productos/marcas")]
[RequirePermission("catalog.manage")]
public class Brands : ComponentBase
{
    /// <summary>
    /// Holds the last successful fetch. It starts as an empty array, so Filtered and the grid never
    /// see null, and it keeps its previous contents when a later fetch fails.
    /// </summary>
    private IReadOnlyList<ProductBrandDto> _items = Array.Empty<ProductBrandDto>();
    /// <summary>
    /// Starts true so the grid shows its loading content until the first LoadAsync finishes.
    /// Without the permission LoadAsync never runs, but the grid is not rendered in that case
    /// either.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Search text from the toolbar field; null or whitespace means no filter.
    /// </summary>
    private string? _search;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private IDialogService Dialogs { get; set; } = default!;

    /// <summary>
    /// Checked by permission name twice: once when deciding whether to load and again when
    /// rendering.
    /// </summary>
    [Inject]
    private ClientSession Session { get; set; } = default!;

    [Inject]
    private ICatalogMasterClient Master { get; set; } = default!;

    /// <summary>
    /// Recomputed each time it is read, which means on every render. The search text is trimmed and
    /// matched case-insensitively anywhere in Name, and no other field is searched. For example,
    /// with _search " col " the test becomes Contains("col"), which matches "Colgate".
    /// </summary>
    private IEnumerable<ProductBrandDto> Filtered =>
        string.IsNullOrWhiteSpace(_search)
            ? _items
            : _items.Where(b => b.Name.Contains(_search.Trim(), StringComparison.OrdinalIgnoreCase));

    protected override Task OnInitializedAsync()
    {
        // Without catalog.manage nothing is fetched and the returned task is already complete.
        return Session.Has("catalog.manage") ? LoadAsync() : Task.CompletedTask;
    }

    private async Task LoadAsync()
    {
        // Set again here because LoadAsync also runs after dialogs and deletes, when _loading is
        // already false. This keeps the flag true for the duration of every fetch, not just the
        // first one.
        _loading = true;
        try
        {
            // Replaces the whole list. The grid picks up the new list through Filtered on the next
            // render.
            _items = await Master.GetBrandsAsync();
        }
        catch (Lanverex.Contracts.ApiException ex)
        {
            // Only ApiException becomes an error snackbar. _items keeps what it held before, which
            // is the empty array if the very first fetch fails. Other exceptions propagate to the
            // caller.
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            // Placed in finally so that loading ends after a success, a caught failure or an
            // uncaught one alike.
            _loading = false;
        }
    }

    private async Task EditAsync(ProductBrandDto? b)
    {
        // b is null for the "Nueva marca" button, which makes BrandDialog start empty and create a
        // brand on save. A row passes its own DTO for editing.
        var parameters = new DialogParameters<BrandDialog> { { d => d.Brand, b } };
        // The dialog title is "Nueva marca" for a new brand and the brand's current name when
        // editing.
        var dlg = await Dialogs.ShowAsync<BrandDialog>(b is null ? "Nueva marca" : b.Name, parameters,
            new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = true });
        // Waits until the dialog closes. BrandDialog closes with Ok(true) after saving,
        // Ok("eliminado") after deleting, and Cancel from its Cancel button.
        var result = await dlg.Result;
        // Any non-cancelled result triggers a reload whatever its payload, so saves and deletes
        // both refresh the grid. A null result is handled like a cancel.
        if (result is not null && !result.Canceled)
        {
            await LoadAsync();
        }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // BrandHead and PageHeader both get the title "Marcas". The header's "Nueva marca" button
        // calls EditAsync(null).
        __builder.OpenComponent<global::Lanverex.UI.Shared.BrandHead>(0);
        __builder.AddComponentParameter(1, "Title", "Marcas");
        __builder.CloseComponent();
        __builder.AddMarkupContent(2, "\r\n");
        __builder.OpenComponent<global::Lanverex.UI.Shared.PageHeader>(3);
        __builder.AddComponentParameter(4, "Title", "Marcas");
        __builder.AddComponentParameter(5, "Subtitle", "Fabricante o marca de cada producto (Alpina, Colgate, Samsung…).");
        __builder.AddComponentParameter(6, "Permission", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>("catalog.manage"));
        __builder.AddAttribute(7, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<global::MudBlazor.MudButton>(8);
            __builder2.AddComponentParameter(9, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Filled));
            __builder2.AddComponentParameter(10, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Primary));
            __builder2.AddComponentParameter(11, "StartIcon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>"));
            __builder2.AddComponentParameter(12, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => EditAsync(null))));
            __builder2.AddAttribute(13, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.AddContent(14, "Nueva marca");
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        // Uses the same condition as OnInitializedAsync. Without catalog.manage only the two
        // headers are rendered.
        if (Session.Has("catalog.manage"))
        {
            __builder.OpenElement(15, "div");
            __builder.AddAttribute(16, "class", "nx-toolbar");
            __builder.OpenComponent<global::MudBlazor.MudTextField<string>>(17);
            __builder.AddComponentParameter(18, "Placeholder", "Buscar marca");
            __builder.AddComponentParameter(19, "Adornment", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Adornment>(global::MudBlazor.Adornment.Start));
            __builder.AddComponentParameter(20, "AdornmentIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.23-.52-7.790 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>".Replace("7.790 ", "7.79 "));
            // Immediate makes the field report each keystroke, so _search, and with it Filtered,
            // change while the user types.
            __builder.AddComponentParameter(21, "Immediate", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(true));
            __builder.AddComponentParameter(22, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Outlined));
            __builder.AddComponentParameter(23, "Margin", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Margin>(global::MudBlazor.Margin.Dense));
            // Clearing the field leaves no search text, which Filtered treats as no filter because
            // it checks IsNullOrWhiteSpace.
            __builder.AddComponentParameter(24, "Clearable", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(true));
            __builder.AddComponentParameter(25, "Class", "grow nx-search");
            __builder.AddComponentParameter(26, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String?>(_search));
            __builder.AddComponentParameter(27, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String?>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _search = __value, _search)));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\r\n    ");
            __builder.OpenComponent<global::MudBlazor.MudDataGrid<ProductBrandDto>>(29);
            // Items receives Filtered rather than _items, so the grid shows only the rows that
            // match the search.
            __builder.AddComponentParameter(30, "Items", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IEnumerable<ProductBrandDto>>(Filtered));
            __builder.AddComponentParameter(31, "Loading", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(_loading));
            __builder.AddComponentParameter(32, "Hover", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(true));
            __builder.AddComponentParameter(33, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(true));
            __builder.AddComponentParameter(34, "Elevation", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Int32>(0));
            __builder.AddComponentParameter(35, "Class", "nx-grid");
            // Clicking a row opens the same dialog as the edit button, with that row's DTO.
            __builder.AddComponentParameter(36, "RowClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::MudBlazor.DataGridRowClickEventArgs<ProductBrandDto>>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::MudBlazor.DataGridRowClickEventArgs<ProductBrandDto>>(this, e => EditAsync(e.Item))));
            __builder.AddComponentParameter(37, "RowStyle", "cursor:pointer");
            __builder.AddAttribute(38, "Columns", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.OpenComponent<global::MudBlazor.PropertyColumn<ProductBrandDto, string>>(39);
                __builder2.AddComponentParameter(40, "Property", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Linq.Expressions.Expression<global::System.Func<ProductBrandDto, string>>>(b => b.Name));
                __builder2.AddComponentParameter(41, "Title", "Marca");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(42, "\r\n            ");
                __builder2.OpenComponent<global::MudBlazor.PropertyColumn<ProductBrandDto, int>>(43);
                // ProductCount comes from the fetched DTO, so it is only as current as the last
                // LoadAsync.
                __builder2.AddComponentParameter(44, "Property", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Linq.Expressions.Expression<global::System.Func<ProductBrandDto, int>>>(b => b.ProductCount));
                __builder2.AddComponentParameter(45, "Title", "Productos");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(46, "\r\n            ");
                __builder2.OpenComponent<global::MudBlazor.TemplateColumn<ProductBrandDto>>(47);
                __builder2.AddComponentParameter(48, "Title", "Estado");
                __builder2.AddComponentParameter(49, "CellTemplate", (global::Microsoft.AspNetCore.Components.RenderFragment<global::MudBlazor.CellContext<ProductBrandDto>>)(context => __builder3 => {
                    __builder3.OpenComponent<global::MudBlazor.MudChip<string>>(50);
                    __builder3.AddComponentParameter(51, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Size?>(global::MudBlazor.Size.Small));
                    __builder3.AddComponentParameter(52, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant?>(global::MudBlazor.Variant.Text));
                    // Active brands get a success-coloured chip and inactive ones the default
                    // colour, with the text "Activa" or "Inactiva".
                    __builder3.AddComponentParameter(53, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color?>(context.Item.IsActive ? global::MudBlazor.Color.Success : global::MudBlazor.Color.Default));
                    __builder3.AddAttribute(54, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                        __builder4.AddContent(55, context.Item.IsActive ? "Activa" : "Inactiva");
                    }
                    ));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(56, "\r\n            ");
                __builder2.OpenComponent<global::MudBlazor.TemplateColumn<ProductBrandDto>>(57);
                __builder2.AddComponentParameter(58, "CellStyle", "text-align:right; width:96px; white-space:nowrap");
                __builder2.AddComponentParameter(59, "CellTemplate", (global::Microsoft.AspNetCore.Components.RenderFragment<global::MudBlazor.CellContext<ProductBrandDto>>)(context => __builder3 => {
                    __builder3.OpenComponent<global::Lanverex.UI.Shared.EditRowButton>(60);
                    // Passes the row's own DTO to EditAsync, just as a row click does.
                    __builder3.AddComponentParameter(61, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => EditAsync(context.Item))));
                    __builder3.CloseComponent();
                    __builder3.OpenComponent<global::Lanverex.UI.Shared.DeleteRowButton>(62);
                    __builder3.AddComponentParameter(63, "Kind", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Lanverex.Contracts.MasterKind>(global::Lanverex.Contracts.MasterKind.Brand));
                    __builder3.AddComponentParameter(64, "Id", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Guid>(context.Item.Id));
                    __builder3.AddComponentParameter(65, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(context.Item.Name));
                    // A delete from a row refreshes by calling LoadAsync directly instead of going
                    // through a dialog result.
                    __builder3.AddComponentParameter(66, "OnDeleted", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, LoadAsync)));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }
            ));
            __builder.AddAttribute(67, "LoadingContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                // Four fixed skeleton rows take the place of the grid while _loading is true. The
                // sequence numbers repeat on each pass because every iteration emits the same
                // structure.
                for (var i = 0; i < 4; i++)
                {
                    __builder2.OpenComponent<global::MudBlazor.MudSkeleton>(68);
                    __builder2.AddComponentParameter(69, "Height", "40px");
                    __builder2.AddComponentParameter(70, "Class", "mx-4");
                    __builder2.CloseComponent();
                }
            }
            ));
            // Shown when Filtered yields nothing. That covers both an empty catalog and a search
            // that matches no brand.
            __builder.AddAttribute(71, "NoRecordsContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
                __builder2.OpenComponent<global::MudBlazor.MudText>(72);
                __builder2.AddComponentParameter(73, "Class", "pa-6");
                __builder2.AddAttribute(74, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                    __builder3.AddMarkupContent(75, "Aún no hay marcas. También se crean desde la ficha del producto o al importar.");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
