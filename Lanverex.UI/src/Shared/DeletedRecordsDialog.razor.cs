/*
 * Shows the soft-deleted records of one master kind in a MudDialog and lets the user restore them
 * one at a time. OnInitializedAsync loads the list through IDeletionClient. Each RestoreAsync call
 * removes the restored row from that local list and sets _restored. Close then returns _restored
 * as the dialog result. Rendering depends on _items: null shows a progress bar, empty shows a text
 * message, and otherwise a table appears. ErrorNotice is rendered below in every case.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Diálogo "Eliminados" de un maestro: lista los registros desactivados por
/// borrado lógico y permite restaurarlos (vuelven a aparecer en selectores y listados). Cierra con el
/// resultado `true` si se restauró algo, para que la página refresque su grilla.
/// </summary>
public class DeletedRecordsDialog : ComponentBase
{
    private const string RestoreIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2H8c-1.1 0-2 .9-2 2v10zm5.65-8.65c.2-.2.51-.2.71 0L16 14h-2v4h-4v-4H8l3.65-3.65zM15.5 4l-.71-.71c-.18-.18-.44-.29-.7-.29H9.91c-.26 0-.52.11-.7.29L8.5 4H6c-.55 0-1 .45-1 1s.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1h-2.5z\"/>";

    /// <summary>
    /// Null only while the initial load is running; the load sets it on both success and
    /// ApiException.
    /// </summary>
    private List<DeletedRecordDto>? _items;
    private string? _error;
    /// <summary>
    /// True while a restore request is in flight; every Restaurar button binds Disabled to it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Only ever set to true, once any restore succeeds; Close reports it to the caller.
    /// </summary>
    private bool _restored;

    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    [Parameter]
    public MasterKind Kind { get; set; }

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private IDeletionClient Deletion { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            IReadOnlyList<DeletedRecordDto> items = await Deletion.GetDeletedAsync(Kind);
            // Copied into a mutable List so RestoreAsync can remove rows as they are restored.
            _items = [.. items];
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
            // An empty list on a load failure means the "No hay registros eliminados." text shows
            // together with the error notice. Exceptions other than ApiException propagate.
            _items = [];
        }
    }

    private async Task RestoreAsync(DeletedRecordDto item)
    {
        _busy = true;
        // Clears the message from any earlier failure, so only the latest outcome is shown.
        _error = null;
        try
        {
            DeletionResultDto result = await Deletion.RestoreMasterAsync(Kind, item.Id);
            // The row is dropped only after the server call returns. On an ApiException the row
            // stays and can be retried. _items is non-null here because restore buttons exist only
            // when the list has rows.
            _items!.Remove(item);
            _restored = true;
            Snackbar.Add(result.Message, Severity.Success);
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            // Runs even when the call throws, so the buttons are re-enabled after both success and
            // failure.
            _busy = false;
        }
    }

    /// <summary>
    /// Uses MudDialog without a null check, so this assumes the component is opened through the
    /// dialog service, which cascades the instance.
    /// </summary>
    private void Close() => MudDialog!.Close(DialogResult.Ok(_restored));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)BuildContent);
        // Content fragments use sequence numbers 2–47 and the actions use 48–54, so the numbers
        // never collide across the dialog.
        builder.AddAttribute(48, "DialogActions", (RenderFragment)BuildActions);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        if (_items == null)
        {
            builder.OpenComponent<MudProgressLinear>(2);
            builder.AddComponentParameter(3, "Indeterminate", true);
            builder.AddComponentParameter(4, "Color", Color.Primary);
            builder.CloseComponent();
        }
        else if (_items.Count == 0)
        {
            builder.OpenComponent<MudText>(5);
            builder.AddComponentParameter(6, "Class", "pa-4");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, "No hay registros eliminados.")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudSimpleTable>(9);
            builder.AddComponentParameter(10, "Dense", true);
            builder.AddComponentParameter(11, "Hover", true);
            builder.AddComponentParameter(12, "Elevation", 0);
            builder.AddComponentParameter(13, "Class", "nx-grid");
            builder.AddAttribute(14, "ChildContent", (RenderFragment)BuildTable);
            builder.CloseComponent();
        }

        // Rendered in every state with _error as its message, which is null when nothing has
        // failed.
        builder.OpenComponent<ErrorNotice>(45);
        builder.AddComponentParameter(46, "Message", _error);
        builder.AddComponentParameter(47, "Title", "No se pudo restaurar");
        builder.CloseComponent();
    }

    private void BuildTable(RenderTreeBuilder builder)
    {
        List<DeletedRecordDto> items = _items!;
        // The Código column appears when at least one item has a code. For example, with codes
        // null and "A01", the header and both rows get the column. The first row's cell is then
        // empty.
        bool hasCode = items.Any(i => i.Code != null);

        builder.OpenElement(15, "thead");
        builder.OpenElement(16, "tr");
        if (hasCode)
        {
            builder.AddMarkupContent(17, "<th>Código</th>");
        }
        builder.AddMarkupContent(18, "<th>Nombre</th>\n                        ");
        builder.AddMarkupContent(19, "<th>Eliminado</th>\n                        ");
        builder.AddMarkupContent(20, "<th>Por</th>\n                        <th></th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n                ");

        builder.OpenElement(22, "tbody");
        foreach (DeletedRecordDto item in items)
        {
            builder.OpenElement(23, "tr");
            if (hasCode)
            {
                builder.OpenElement(24, "td");
                builder.AddContent(25, item.Code);
                builder.CloseElement();
            }

            builder.OpenElement(26, "td");
            builder.AddContent(27, item.Name);
            builder.CloseElement();
            builder.AddMarkupContent(28, "\n                            ");

            builder.OpenElement(29, "td");
            // DeletedUtc is converted with BusinessTime.ToBusinessTime before formatting. The
            // result shows day, month, four-digit year and 24-hour time.
            builder.AddContent(30, BusinessTime.ToBusinessTime(item.DeletedUtc).ToString("dd/MM/yyyy HH:mm"));
            builder.CloseElement();
            builder.AddMarkupContent(31, "\n                            ");

            builder.OpenElement(32, "td");
            builder.AddContent(33, item.DeletedBy);
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n                            ");

            builder.OpenElement(35, "td");
            builder.AddAttribute(36, "class", "text-right");
            builder.OpenComponent<MudButton>(37);
            builder.AddComponentParameter(38, "Size", Size.Small);
            builder.AddComponentParameter(39, "Variant", Variant.Outlined);
            builder.AddComponentParameter(40, "StartIcon", RestoreIcon);
            builder.AddComponentParameter(41, "Disabled", _busy);
            // Each iteration captures its own item, so every button restores the record in its own
            // row.
            builder.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreAsync(item)));
            builder.AddAttribute(43, "ChildContent", (RenderFragment)(label => label.AddContent(44, "Restaurar")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(49);
        builder.AddComponentParameter(50, "Variant", Variant.Filled);
        builder.AddComponentParameter(51, "Color", Color.Primary);
        // "Cerrar" is the only close path rendered here, and it always returns an Ok result
        // carrying the _restored flag.
        builder.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(53, "ChildContent", (RenderFragment)(label => label.AddContent(54, "Cerrar")));
        builder.CloseComponent();
    }
}
