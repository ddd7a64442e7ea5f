/*
 * Shows a dialog where the user picks a warehouse, an optional category and a stock-only switch,
 * then asks the inventory client to open a physical count and closes with the returned count as
 * the dialog result. The markup is built by hand in BuildRenderTree. Each select and the switch
 * write their value back into a private field through a ValueChanged callback, and OpenAsync reads
 * those same fields when building the request. OnInitialized preselects the warehouse marked as
 * default before the first render. An ApiException is not rethrown: its message is kept in _error
 * and passed to ErrorNotice, and the dialog stays open.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>Abrir un conteo de inventario; se puede vender mientras tanto.</summary>
public class OpenCountDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the dialog host. It provides the title shown in the header and the Close/Cancel
    /// calls that end the dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter] public IReadOnlyList<WarehouseDto> Warehouses { get; set; } = Array.Empty<WarehouseDto>();
    [Parameter] public IReadOnlyList<CategoryDto> Categories { get; set; } = Array.Empty<CategoryDto>();
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = default!;

    /// <summary>
    /// Stays null until a warehouse is chosen or preselected. The open button is disabled while it
    /// is null, which is what makes the non-null access in OpenAsync hold.
    /// </summary>
    private Guid? _warehouse;
    private Guid? _category;
    /// <summary>
    /// Defaults to true and is sent as the last request argument.
    /// </summary>
    private bool _onlyWithStock = true;
    /// <summary>
    /// True for the whole request, so the open button cannot start a second request while one is
    /// pending.
    /// </summary>
    private bool _busy;
    private string? _error;

    /// <summary>
    /// If Warehouses is empty or no entry has IsDefault set, _warehouse stays null and the user
    /// must pick one.
    /// </summary>
    protected override void OnInitialized() =>
        _warehouse = Warehouses.FirstOrDefault(w => w.IsDefault)?.Id;

    private async Task OpenAsync()
    {
        // Clearing _error here removes a message left over from an earlier failed attempt.
        _busy = true; _error = null;
        try
        {
            // _category is null when the category select is cleared. The third request argument is
            // always passed as null.
            var count = await Inventory.OpenCountAsync(new OpenCountRequest(_warehouse!.Value, _category, null, _onlyWithStock));
            // Ok wraps the returned count so the caller awaiting the dialog result receives it. On
            // an ApiException this line is skipped and the dialog remains open.
            MudDialog.Close(DialogResult.Ok(count));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames between renders. Each
    /// number must keep its place in the code.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);

        builder.AddComponentParameter(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(2, "div");
            title.AddAttribute(3, "class", "nx-dialog-title");
            title.OpenComponent<MudText>(4);
            title.AddComponentParameter(5, "Typo", Typo.h6);
            title.AddComponentParameter(6, "ChildContent", (RenderFragment)(text => text.AddContent(7, MudDialog.Title)));
            title.CloseComponent();
            title.OpenComponent<DocNumber>(8);
            title.AddComponentParameter(9, "Kind", (NumberedDocument?)NumberedDocument.PhysicalCount);
            title.CloseComponent();
            title.CloseElement();
        }));

        builder.AddComponentParameter(10, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudSelect<Guid?>>(11);
            content.AddComponentParameter(12, "Variant", Variant.Outlined);
            content.AddComponentParameter(13, "Margin", Margin.Dense);
            content.AddComponentParameter(14, "Label", "Bodega");
            content.AddComponentParameter(15, "Value", _warehouse);
            // An EventCallback bound to this re-renders the component after the field changes, so
            // the Disabled expression on the open button is evaluated again.
            content.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _warehouse = value));
            content.AddComponentParameter(17, "ChildContent", (RenderFragment)(items =>
            {
                // Only active warehouses are offered, even though OnInitialized picks from the
                // full list.
                foreach (var w in Warehouses.Where(w => w.IsActive))
                {
                    items.OpenComponent<MudSelectItem<Guid?>>(18);
                    // The cast to Guid? makes the item value the same type as the enclosing
                    // MudSelect<Guid?>.
                    items.AddComponentParameter(19, "Value", (Guid?)w.Id);
                    items.AddComponentParameter(20, "ChildContent", (RenderFragment)(item =>
                    {
                        item.AddContent(21, w.Name);
                        item.AddContent(22, " · ");
                        item.AddContent(23, w.BranchName);
                    }));
                    items.CloseComponent();
                }
            }));
            content.CloseComponent();

            content.OpenComponent<MudSelect<Guid?>>(25);
            content.AddComponentParameter(26, "Variant", Variant.Outlined);
            content.AddComponentParameter(27, "Margin", Margin.Dense);
            content.AddComponentParameter(28, "Label", "Categoría");
            // Clearing sets _category back to null, and the select then shows the placeholder.
            content.AddComponentParameter(29, "Clearable", true);
            content.AddComponentParameter(30, "Placeholder", "Todo el inventario");
            content.AddComponentParameter(31, "Class", "mt-2");
            content.AddComponentParameter(32, "Value", _category);
            content.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _category = value));
            content.AddComponentParameter(34, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var c in Categories)
                {
                    items.OpenComponent<MudSelectItem<Guid?>>(35);
                    items.AddComponentParameter(36, "Value", (Guid?)c.Id);
                    items.AddComponentParameter(37, "ChildContent", (RenderFragment)(item => item.AddContent(38, c.Name)));
                    items.CloseComponent();
                }
            }));
            content.CloseComponent();

            content.OpenComponent<MudSwitch<bool>>(40);
            content.AddComponentParameter(41, "Color", Color.Primary);
            content.AddComponentParameter(42, "Label", "Solo productos con existencia");
            content.AddComponentParameter(43, "Class", "mt-2");
            content.AddComponentParameter(44, "Value", _onlyWithStock);
            content.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _onlyWithStock = value));
            content.CloseComponent();

            content.OpenComponent<MudAlert>(47);
            content.AddComponentParameter(48, "Severity", Severity.Info);
            content.AddComponentParameter(49, "Dense", true);
            content.AddComponentParameter(50, "Class", "mt-2");
            // The text is inserted as markup rather than as escaped text.
            content.AddComponentParameter(51, "ChildContent", (RenderFragment)(alert =>
                alert.AddMarkupContent(52, "Puede seguir vendiendo: cada producto se compara con lo que había cuando se contó.")));
            content.CloseComponent();

            content.OpenComponent<ErrorNotice>(54);
            content.AddComponentParameter(55, "Message", _error);
            content.CloseComponent();
        }));

        builder.AddComponentParameter(56, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(57);
            // Cancel ends the dialog without a result, so no count is returned.
            actions.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddComponentParameter(59, "ChildContent", (RenderFragment)(text => text.AddContent(60, "Cancelar")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(62);
            actions.AddComponentParameter(63, "Variant", Variant.Filled);
            actions.AddComponentParameter(64, "Color", Color.Primary);
            // For example, with _busy false and no warehouse selected, !_warehouse.HasValue is
            // true and the button is disabled. Once a warehouse is picked, it is enabled until a
            // request starts.
            actions.AddComponentParameter(65, "Disabled", _busy || !_warehouse.HasValue);
            // The EventCallback awaits OpenAsync and re-renders once it finishes, so the button
            // state follows _busy.
            actions.AddComponentParameter(66, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
            actions.AddComponentParameter(67, "ChildContent", (RenderFragment)(text => text.AddContent(68, "Abrir conteo")));
            actions.CloseComponent();
        }));

        builder.CloseComponent();
    }
}
