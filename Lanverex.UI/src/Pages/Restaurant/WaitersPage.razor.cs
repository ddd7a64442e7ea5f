/*
 * A Blazor page, built in code rather than markup, that lists the restaurant's waiters in a
 * MudTable and opens dialogs to create, edit, transfer and restore them. The list is held in one
 * field. LoadAsync fills it on first render and again after any dialog or delete reports a change.
 * BuildRenderTree draws the header buttons and the table, and Row, HeaderCell and Cell produce
 * each row's cells with fixed sequence numbers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>
/// ABM de los meseros del restaurante. Cada registro es una persona: nombre, PIN para el tomapedidos,
/// sedes y mesas asignadas. Si se le pide el mesero a quien abre la mesa se elige en los ajustes del restaurante.
/// </summary>
[RequirePermission("waiters.manage")]
[Microsoft.AspNetCore.Components.Route("/restaurante/meseros")]
public class WaitersPage : ComponentBase
{
    /// <summary>
    /// SVG markup strings passed as MudButton StartIcon and MudIcon Icon values.
    /// </summary>
    private const string RestoreIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2H8c-1.1 0-2 .9-2 2v10zm5.65-8.65c.2-.2.51-.2.71 0L16 14h-2v4h-4v-4H8l3.65-3.65zM15.5 4l-.71-.71c-.18-.18-.44-.29-.7-.29H9.91c-.26 0-.52.11-.7.29L8.5 4H6c-.55 0-1 .45-1 1s.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1h-2.5z\"/>";
    private const string SwapIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6.14 11.86l-2.78 2.79c-.19.2-.19.51 0 .71l2.78 2.79c.31.32.85.09.85-.35V16H13c.55 0 1-.45 1-1s-.45-1-1-1H6.99v-1.79c0-.45-.54-.67-.85-.35zm14.51-3.21l-2.78-2.79c-.31-.32-.85-.09-.85.35V8H11c-.55 0-1 .45-1 1s.45 1 1 1h6.01v1.79c0 .45.54.67.85.35l2.78-2.79c.2-.19.2-.51.01-.7z\"/>";
    private const string AddIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string LockIcon = "<g fill=\"none\"><path d=\"M0 0h24v24H0V0z\"/><path d=\"M0 0h24v24H0V0z\" opacity=\".87\"/></g><path d=\"M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zM9 8V6c0-1.66 1.34-3 3-3s3 1.34 3 3v2H9z\"/>";
    private const string RightAligned = "text-align:right";

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private IWaitersClient Waiters { get; set; } = default!;

    /// <summary>
    /// Starts empty so the table and the Any/Where calls below work before the first load
    /// completes.
    /// </summary>
    private IReadOnlyList<WaiterDto> _waiters = Array.Empty<WaiterDto>();
    /// <summary>
    /// Set to false only, in LoadAsync. Reloads after the first therefore do not show the table's
    /// loading indicator again.
    /// </summary>
    private bool _loading = true;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        // An ApiException leaves the previous list in place and shows its message. Other exception
        // types propagate. The finally block clears the loading flag whether the call succeeds or
        // fails.
        try { _waiters = await Waiters.GetWaitersAsync(); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _loading = false; }
    }

    /// <summary>Crea o edita una ficha de mesero.</summary>
    private async Task EditAsync(WaiterDto? waiter)
    {
        // A null waiter means a new record, so the dialog gets the title "Nuevo mesero" and a null
        // Waiter parameter. Otherwise it gets the waiter's name and the existing record.
        var dialog = await Dialogs.ShowAsync<WaiterDialog>(
            waiter is null ? "Nuevo mesero" : waiter.Name,
            new DialogParameters<WaiterDialog> { { x => x.Waiter, waiter } },
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });

        var result = await dialog.Result;
        // A dismissed or cancelled dialog changes nothing, so the list is reloaded only when the
        // dialog closes with a result.
        if (result is null || result.Canceled) return;
        await LoadAsync();
    }

    /// <summary>
    /// Mueve las cuentas abiertas y las mesas de un mesero a otro; el origen es la lista (por defecto el
    /// que tiene algo a cargo) y el destino se elige entre los activos.
    /// </summary>
    private async Task TransferAsync()
    {
        // Source candidates are waiters with at least one open order or assigned table.
        var from = _waiters.Where(w => w.OpenOrders > 0 || w.Tables > 0)
            .Select(ToOption).ToList();

        var dialog = await Dialogs.ShowAsync<TransferWaiterDialog>(
            "Traspasar mesas",
            new DialogParameters<TransferWaiterDialog>
            {
                { x => x.From, (IReadOnlyList<WaiterOptionDto>)(from.Count > 0
                    ? from
                    : _waiters.Select(ToOption).ToList()) },
                { x => x.To, _waiters.Where(w => w.IsActive)
                    .Select(ToOption).ToList() },
            },
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });

        var result = await dialog.Result;
        // Any result whose Data is not a TransferResultDto is treated like a cancel: no message
        // and no reload.
        if (result is null || result.Canceled || result.Data is not TransferResultDto done) return;

        // Pluralises by count. Orders=1, Tables=3 gives "1 cuenta y 3 mesas pasaron a …". Tables=0
        // drops the tables clause entirely, while Orders=0 still reads "0 cuentas".
        Snackbar.Add($"{done.Orders} cuenta{(done.Orders == 1 ? "" : "s")}" +
                     (done.Tables > 0 ? $" y {done.Tables} mesa{(done.Tables == 1 ? "" : "s")}" : "") +
                     $" pasaron a {done.ToWaiter}.", Severity.Success);
        await LoadAsync();
    }

    /// <summary>Los meseros eliminados, para restaurarlos.</summary>
    private async Task ShowDeletedAsync()
    {
        // The helper's boolean decides whether anything was restored. A reload happens only then.
        if (await MasterDeletion.ShowDeletedAsync(Dialogs, MasterKind.Waiter, "Meseros eliminados"))
            await LoadAsync();
    }

    /// <summary>
    /// Projects a waiter to the lighter option record used by the transfer dialog, carrying id,
    /// code, name and whether a PIN is set.
    /// </summary>
    internal static WaiterOptionDto ToOption(WaiterDto w) => new(w.Id, w.Code, w.Name, w.HasPin);

    /// <summary>
    /// Each RenderFragment lambda has its own sequence-number space. That is why the header buttons
    /// restart at 0 and the table can reuse 10–20 after the page header's 2–6. The numbers must
    /// stay constant per position for Blazor's diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Meseros");
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Meseros");
        builder.AddComponentParameter(4, "Subtitle", "Quién atiende las mesas, su PIN para el tomapedidos y sus mesas asignadas.");
        builder.AddComponentParameter(5, "Permission", "waiters.manage");
        // The three buttons use sequence blocks of 0, 10 and 20, leaving room for five attributes
        // each without overlap.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudButton>(0);
            header.AddComponentParameter(1, "Variant", Variant.Outlined);
            header.AddComponentParameter(2, "StartIcon", RestoreIcon);
            header.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDeletedAsync));
            header.AddAttribute(4, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Eliminados")));
            header.CloseComponent();

            header.OpenComponent<MudButton>(10);
            header.AddComponentParameter(11, "Variant", Variant.Outlined);
            header.AddComponentParameter(12, "StartIcon", SwapIcon);
            // Disabled when no waiter is active, since the transfer dialog would have no
            // destination to offer.
            header.AddComponentParameter(13, "Disabled", !_waiters.Any(w => w.IsActive));
            header.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TransferAsync));
            header.AddAttribute(15, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Traspasar mesas")));
            header.CloseComponent();

            header.OpenComponent<MudButton>(20);
            header.AddComponentParameter(21, "Variant", Variant.Filled);
            header.AddComponentParameter(22, "Color", Color.Primary);
            header.AddComponentParameter(23, "StartIcon", AddIcon);
            // Passing null routes to the create branch of EditAsync.
            header.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsync(null)));
            header.AddAttribute(25, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Nuevo mesero")));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTable<WaiterDto>>(10);
        // Cast to IEnumerable to match the MudTable Items parameter type.
        builder.AddComponentParameter(11, "Items", (IEnumerable<WaiterDto>)_waiters);
        builder.AddComponentParameter(12, "Loading", _loading);
        builder.AddComponentParameter(13, "Dense", true);
        builder.AddComponentParameter(14, "Hover", true);
        builder.AddComponentParameter(15, "Elevation", 0);
        builder.AddComponentParameter(16, "Class", "nx-card");
        // Clicking anywhere on a row opens the same edit dialog as the row's edit button.
        builder.AddComponentParameter(17, "OnRowClick",
            EventCallback.Factory.Create<TableRowClickEventArgs<WaiterDto>>(this, e => EditAsync(e.Item)));
        builder.AddAttribute(18, "HeaderContent", (RenderFragment)(head =>
        {
            HeaderCell(head, 0, "Código");
            HeaderCell(head, 10, "Nombre");
            HeaderCell(head, 20, "Usuario");
            HeaderCell(head, 30, "Sedes");
            HeaderCell(head, 40, "Mesas", alignRight: true);
            HeaderCell(head, 50, "Cuentas abiertas", alignRight: true);
            HeaderCell(head, 60, "PIN");
            HeaderCell(head, 70, "Estado");
            // A null title renders an empty header over the actions column.
            HeaderCell(head, 80, null);
        }));
        // Row is a method returning a fragment per waiter, used as the table's row template.
        builder.AddAttribute(19, "RowTemplate", (RenderFragment<WaiterDto>)Row);
        builder.AddAttribute(20, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(0);
            empty.AddComponentParameter(1, "Class", "nx-text-muted");
            empty.AddAttribute(2, "ChildContent", (RenderFragment)(c =>
                c.AddContent(0, "Sin meseros. Cree uno por cada mesero; elija en Ajustes del restaurante si se pide al abrir la mesa.")));
            empty.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>Una fila de la tabla: datos del mesero y sus botones de editar y borrar.</summary>
    private RenderFragment Row(WaiterDto waiter) => row =>
    {
        // Cell sequence starts are spaced by 10 because Cell uses offsets +1 to +3 from each
        // start.
        Cell(row, 0, "Código", null, c =>
        {
            c.OpenElement(0, "b");
            c.AddContent(1, waiter.Code);
            c.CloseElement();
        });
        Cell(row, 10, "Nombre", null, c => c.AddContent(0, waiter.Name));
        // A missing linked user shows a dash, and missing branch names read "Todas", meaning no
        // branch restriction is shown.
        Cell(row, 20, "Usuario", null, c => c.AddContent(0, waiter.UserName ?? "—"));
        Cell(row, 30, "Sedes", null, c => c.AddContent(0, waiter.BranchNames ?? "Todas"));
        // Zero counts display a dash. The int is boxed to object so both branches of the
        // conditional share a type for AddContent.
        Cell(row, 40, "Mesas", RightAligned, c => c.AddContent(0, waiter.Tables > 0 ? (object)waiter.Tables : "—"));
        Cell(row, 50, "Cuentas abiertas", RightAligned, c => c.AddContent(0, waiter.OpenOrders > 0 ? (object)waiter.OpenOrders : "—"));
        Cell(row, 60, "PIN", null, c =>
        {
            // The two branches use distinct sequence numbers (0–3 versus 4), so switching between
            // icon and text is diffed as different content.
            if (waiter.HasPin)
            {
                c.OpenComponent<MudIcon>(0);
                c.AddComponentParameter(1, "Icon", LockIcon);
                c.AddComponentParameter(2, "Size", Size.Small);
                c.AddComponentParameter(3, "Title", "Tiene PIN");
                c.CloseComponent();
            }
            else
            {
                c.AddMarkupContent(4, "<span class=\"nx-text-muted\">Sin PIN</span>");
            }
        });
        Cell(row, 70, "Estado", null, c =>
        {
            c.OpenComponent<StatusChip>(0);
            c.AddComponentParameter(1, "On", waiter.IsActive);
            c.AddComponentParameter(2, "OnText", "Activo");
            c.AddComponentParameter(3, "OffText", "Inactivo");
            c.CloseComponent();
        });
        // The actions cell gets no DataLabel and a fixed width so the two buttons stay on one
        // line.
        Cell(row, 80, null, "text-align:right; width:96px; white-space:nowrap", c =>
        {
            c.OpenComponent<EditRowButton>(0);
            c.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create(this, () => EditAsync(waiter)));
            c.CloseComponent();

            c.OpenComponent<DeleteRowButton>(2);
            c.AddComponentParameter(3, "Kind", MasterKind.Waiter);
            c.AddComponentParameter(4, "Id", waiter.Id);
            // The delete button is handed a prefixed display name for its confirmation. After a
            // successful delete it calls LoadAsync to refresh the list.
            c.AddComponentParameter(5, "Name", "el mesero " + waiter.Name);
            c.AddComponentParameter(6, "OnDeleted", EventCallback.Factory.Create(this, LoadAsync));
            c.CloseComponent();
        });
    };

    /// <summary>
    /// Uses sequence+1 for Style and sequence+2 for content, so callers must leave at least three
    /// numbers between cells. Omitted attributes simply skip their number.
    /// </summary>
    private static void HeaderCell(RenderTreeBuilder builder, int sequence, string? text, bool alignRight = false)
    {
        builder.OpenComponent<MudTh>(sequence);
        if (alignRight) builder.AddComponentParameter(sequence + 1, "Style", RightAligned);
        if (text is not null) builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence+1 to +3 for DataLabel, Style and content. DataLabel labels the cell when
    /// MudTable stacks rows on narrow screens, so a null label leaves that cell unlabelled.
    /// </summary>
    private static void Cell(RenderTreeBuilder builder, int sequence, string? label, string? style, RenderFragment content)
    {
        builder.OpenComponent<MudTd>(sequence);
        if (label is not null) builder.AddComponentParameter(sequence + 1, "DataLabel", label);
        if (style is not null) builder.AddComponentParameter(sequence + 2, "Style", style);
        builder.AddAttribute(sequence + 3, "ChildContent", content);
        builder.CloseComponent();
    }
}
