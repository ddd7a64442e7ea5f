/*
 * Renders an admin page that fetches an attendance report for a chosen date range and shows it in
 * two grids: a summary per employee and a list of individual entries. LoadAsync is the only place
 * that replaces _report. It runs once at initialization, again when the query button is pressed,
 * and again after an open entry is closed through the dialog. BuildRenderTree builds the markup by
 * hand, and both grids read _report and _busy on every render. Users without the users.manage
 * permission see only the headers and trigger no load.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Services;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// The same permission string is checked again at runtime in OnInitializedAsync and
/// BuildRenderTree, which decide whether to load data and how much of the page to render.
/// </summary>
[RequirePermission("users.manage")]
[Route("/admin/asistencia")]
public class AttendanceReport : ComponentBase
{
    /// <summary>
    /// Entry and exit times use this format after conversion to business time; 14:05 on a weekday
    /// renders its time part as "2:05" followed by the current culture's PM designator.
    /// </summary>
    private const string DateTimeFormat = "ddd dd/MM h:mm tt";

    /// <summary>
    /// SVG path markup, passed unchanged as the StartIcon of the query button.
    /// </summary>
    private const string RefreshIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17.65 6.35c-1.63-1.63-3.94-2.57-6.48-2.31-3.67.37-6.69 3.35-7.1 7.02C3.52 15.91 7.27 20 12 20c3.19 0 5.93-1.87 7.21-4.56.32-.67-.16-1.44-.9-1.44-.37 0-.72.2-.88.53-1.13 2.43-3.84 3.97-6.8 3.31-2.22-.49-4.01-2.3-4.48-4.52C5.31 9.44 8.26 6 12 6c1.66 0 3.14.69 4.22 1.78l-1.51 1.51c-.63.63-.19 1.71.7 1.71H19c.55 0 1-.45 1-1V6.41c0-.89-1.08-1.34-1.71-.71l-.64.65z\"/>";

    /// <summary>
    /// Defaults to the span from 14 days before today through today. The picker replaces this
    /// value, but a new range is only queried when the button is pressed.
    /// </summary>
    private DateRange _range = new(DateTime.Today.AddDays(-14), DateTime.Today);
    /// <summary>
    /// Null until the first successful load. A failed load leaves the previous report in place, so
    /// the grids keep showing the older data.
    /// </summary>
    private AttendanceReportDto? _report;
    /// <summary>
    /// Fed to both grids' Loading parameter, so they show their loading state while a request is in
    /// flight.
    /// </summary>
    private bool _busy;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private IAttendanceClient Attendance { get; set; } = null!;

    /// <summary>
    /// Skips the request entirely for users lacking the permission, matching the early return in
    /// BuildRenderTree that hides the grids.
    /// </summary>
    protected override Task OnInitializedAsync() =>
        Session.Has("users.manage") ? LoadAsync() : Task.CompletedTask;

    private async Task LoadAsync()
    {
        // Set before the first await so the render Blazor performs while the request is pending
        // already shows the grids as loading.
        _busy = true;
        try
        {
            // A picker end left null falls back to today, and so does a null start, so a
            // half-cleared range queries a single day at that end.
            _report = await Attendance.GetAttendanceAsync(
                DateOnly.FromDateTime(_range.Start ?? DateTime.Today),
                DateOnly.FromDateTime(_range.End ?? DateTime.Today));
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught and shown in a snackbar; any other exception escapes to
            // the caller.
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            // Cleared in finally so a failed request never leaves the grids stuck in the loading
            // state.
            _busy = false;
        }
    }

    private async Task CloseAsync(AttendanceEntryDto entry)
    {
        // Hands the selected entry to the dialog through its Entry parameter.
        var parameters = new DialogParameters<CloseAttendanceDialog> { { x => x.Entry, entry } };
        var dialog = await Dialogs.ShowAsync<CloseAttendanceDialog>(
            "Cerrar entrada sin salida", parameters,
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        var result = await dialog.Result;
        // A null or canceled result does nothing. Any other result is treated as a recorded exit,
        // so the success message is shown and the whole report is reloaded to refresh both grids.
        if (result is not null && !result.Canceled)
        {
            Snackbar.Add("Salida registrada.", Severity.Success);
            await LoadAsync();
        }
    }

    /// <summary>
    /// Formats fractional hours as whole hours plus minutes. For example, 7.75 gives "7 h 45 min".
    /// TotalHours is truncated instead of using the Hours component, so 25.5 gives "25 h 30 min"
    /// rather than wrapping at a day.
    /// </summary>
    private static string Hours(double hours)
    {
        var span = TimeSpan.FromHours(hours);
        return $"{(int)span.TotalHours} h {span.Minutes:00} min";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The head and page header render for every user; only the content after the permission
        // check is withheld.
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Control de asistencia");
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Control de asistencia");
        builder.AddComponentParameter(4, "Subtitle",
            "Los empleados marcan con su PIN o su huella desde «Marcar asistencia» en la pantalla de ingreso.");
        builder.AddComponentParameter(5, "Permission", "users.manage");
        builder.CloseComponent();

        // Same permission check as OnInitializedAsync, so users who never loaded data never see
        // empty grids or controls.
        if (!Session.Has("users.manage"))
            return;

        // Period picker and refresh button
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "nx-toolbar");

        builder.OpenComponent<MudDateRangePicker>(8);
        builder.AddComponentParameter(9, "Label", "Periodo");
        builder.AddComponentParameter(10, "Variant", Variant.Outlined);
        builder.AddComponentParameter(11, "Margin", Margin.Dense);
        builder.AddComponentParameter(12, "DateFormat", "dd/MM/yyyy");
        builder.AddComponentParameter(14, "DateRange", _range);
        // Only stores the new range; no request is made until the query button is clicked.
        builder.AddComponentParameter(15, "DateRangeChanged",
            EventCallback.Factory.Create<DateRange>(this, value => { _range = value; }));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(16);
        builder.AddComponentParameter(17, "Variant", Variant.Outlined);
        builder.AddComponentParameter(18, "StartIcon", RefreshIcon);
        // Binding the async method lets Blazor re-render once when the request starts and again
        // when it completes.
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Consultar")));
        builder.CloseComponent();

        builder.CloseElement();

        // Summary per employee
        builder.OpenComponent<MudText>(21);
        builder.AddComponentParameter(22, "Typo", Typo.h6);
        builder.AddComponentParameter(23, "Class", "mt-2 mb-1");
        builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Resumen")));
        builder.CloseComponent();

        builder.OpenComponent<MudDataGrid<AttendanceSummaryDto>>(25);
        // The cast lets the null-coalescing fall back to an empty array when no report exists yet,
        // which makes the grid show its NoRecordsContent.
        builder.AddComponentParameter(26, "Items",
            (IEnumerable<AttendanceSummaryDto>?)_report?.Summary ?? Array.Empty<AttendanceSummaryDto>());
        builder.AddComponentParameter(27, "Loading", _busy);
        builder.AddComponentParameter(28, "Dense", true);
        builder.AddComponentParameter(29, "Elevation", 0);
        builder.AddComponentParameter(30, "Class", "nx-grid");
        // Sequence numbers inside each nested RenderFragment start again at 0, because every
        // fragment builds its own frames.
        builder.AddComponentParameter(31, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<PropertyColumn<AttendanceSummaryDto, string>>(0);
            columns.AddComponentParameter(1, "Property",
                (System.Linq.Expressions.Expression<Func<AttendanceSummaryDto, string>>)(s => s.User));
            columns.AddComponentParameter(2, "Title", "Empleado");
            columns.CloseComponent();

            columns.OpenComponent<PropertyColumn<AttendanceSummaryDto, int>>(3);
            columns.AddComponentParameter(4, "Property",
                (System.Linq.Expressions.Expression<Func<AttendanceSummaryDto, int>>)(s => s.Days));
            columns.AddComponentParameter(5, "Title", "Días trabajados");
            columns.AddComponentParameter(6, "CellStyle", "text-align:right");
            columns.CloseComponent();

            columns.OpenComponent<TemplateColumn<AttendanceSummaryDto>>(7);
            columns.AddComponentParameter(8, "Title", "Horas");
            columns.AddComponentParameter(9, "CellStyle", "text-align:right");
            columns.AddComponentParameter(10, "CellTemplate",
                (RenderFragment<CellContext<AttendanceSummaryDto>>)(context => cell =>
                {
                    cell.OpenElement(0, "strong");
                    // Summary hours are shown in bold using the same hours-and-minutes format as
                    // the entry grid.
                    cell.AddContent(1, Hours(context.Item.Hours));
                    cell.CloseElement();
                }));
            columns.CloseComponent();

            columns.OpenComponent<TemplateColumn<AttendanceSummaryDto>>(11);
            columns.AddComponentParameter(12, "Title", "Sin salida");
            columns.AddComponentParameter(13, "CellStyle", "text-align:right");
            columns.AddComponentParameter(14, "CellTemplate",
                (RenderFragment<CellContext<AttendanceSummaryDto>>)(context => cell =>
                {
                    // A zero count leaves the cell empty, so only employees with entries lacking
                    // an exit get a highlighted number.
                    if (context.Item.OpenEntries > 0)
                    {
                        cell.OpenElement(0, "span");
                        cell.AddAttribute(1, "class", "nx-text-danger");
                        cell.AddContent(2, context.Item.OpenEntries);
                        cell.CloseElement();
                    }
                }));
            columns.CloseComponent();
        }));
        builder.AddComponentParameter(32, "NoRecordsContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(0);
            b.AddComponentParameter(1, "Class", "pa-6");
            b.AddComponentParameter(2, "ChildContent",
                (RenderFragment)(t => t.AddContent(0, "Nadie marcó asistencia en el periodo.")));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        // Individual clock-ins and clock-outs
        builder.OpenComponent<MudText>(33);
        builder.AddComponentParameter(34, "Typo", Typo.h6);
        builder.AddComponentParameter(35, "Class", "mt-4 mb-1");
        builder.AddComponentParameter(36, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Marcas")));
        builder.CloseComponent();

        builder.OpenComponent<MudDataGrid<AttendanceEntryDto>>(37);
        // Same empty-array fallback as the summary grid, but no NoRecordsContent is set here.
        builder.AddComponentParameter(38, "Items",
            (IEnumerable<AttendanceEntryDto>?)_report?.Entries ?? Array.Empty<AttendanceEntryDto>());
        builder.AddComponentParameter(39, "Loading", _busy);
        builder.AddComponentParameter(40, "Dense", true);
        builder.AddComponentParameter(41, "Hover", true);
        builder.AddComponentParameter(42, "Elevation", 0);
        builder.AddComponentParameter(43, "Class", "nx-grid");
        builder.AddComponentParameter(44, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<PropertyColumn<AttendanceEntryDto, string>>(0);
            columns.AddComponentParameter(1, "Property",
                (System.Linq.Expressions.Expression<Func<AttendanceEntryDto, string>>)(e => e.User));
            columns.AddComponentParameter(2, "Title", "Empleado");
            columns.CloseComponent();

            columns.OpenComponent<TemplateColumn<AttendanceEntryDto>>(3);
            columns.AddComponentParameter(4, "Title", "Entrada");
            columns.AddComponentParameter(5, "CellTemplate",
                (RenderFragment<CellContext<AttendanceEntryDto>>)(context => cell =>
                    cell.AddContent(0, BusinessTime.ToBusinessTime(context.Item.InUtc).ToString(DateTimeFormat))));
            columns.CloseComponent();

            columns.OpenComponent<TemplateColumn<AttendanceEntryDto>>(6);
            columns.AddComponentParameter(7, "Title", "Salida");
            columns.AddComponentParameter(8, "CellTemplate",
                (RenderFragment<CellContext<AttendanceEntryDto>>)(context => cell =>
                {
                    // An entry with an exit time shows that time. One without shows a button that
                    // opens the close dialog instead.
                    if (context.Item.OutUtc is DateTime outUtc)
                    {
                        cell.OpenElement(0, "span");
                        cell.AddContent(1, BusinessTime.ToBusinessTime(outUtc).ToString(DateTimeFormat));
                        cell.CloseElement();

                        // When ClosedBy is present, the name of whoever closed the entry is
                        // appended in muted text after the exit time.
                        if (context.Item.ClosedBy is string closedBy)
                        {
                            cell.OpenElement(2, "span");
                            cell.AddAttribute(3, "class", "nx-text-muted");
                            cell.AddMarkupContent(4, " (cerró ");
                            cell.AddContent(5, closedBy);
                            cell.AddContent(6, ")");
                            cell.CloseElement();
                        }
                    }
                    else
                    {
                        cell.OpenComponent<MudButton>(7);
                        cell.AddComponentParameter(8, "Size", Size.Small);
                        cell.AddComponentParameter(9, "Variant", Variant.Outlined);
                        cell.AddComponentParameter(10, "Color", Color.Warning);
                        // The lambda captures this row's item, so each button closes its own
                        // entry.
                        cell.AddComponentParameter(11, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseAsync(context.Item)));
                        cell.AddComponentParameter(12, "ChildContent",
                            (RenderFragment)(b => b.AddContent(0, "Sin salida: cerrar")));
                        cell.CloseComponent();
                    }
                }));
            columns.CloseComponent();

            columns.OpenComponent<TemplateColumn<AttendanceEntryDto>>(9);
            columns.AddComponentParameter(10, "Title", "Horas");
            columns.AddComponentParameter(11, "CellStyle", "text-align:right");
            columns.AddComponentParameter(12, "CellTemplate",
                (RenderFragment<CellContext<AttendanceEntryDto>>)(context => cell =>
                    cell.AddContent(0, context.Item.OutUtc.HasValue ? Hours(context.Item.Hours) : "")));
            columns.CloseComponent();

            columns.OpenComponent<TemplateColumn<AttendanceEntryDto>>(13);
            columns.AddComponentParameter(14, "Title", "Equipo");
            columns.AddComponentParameter(15, "CellTemplate",
                (RenderFragment<CellContext<AttendanceEntryDto>>)(context => cell =>
                {
                    cell.OpenElement(0, "span");
                    cell.AddAttribute(1, "class", "nx-text-muted");
                    // Shows the terminal the clock-in came from, in muted text.
                    cell.AddContent(2, context.Item.InTerminal);
                    cell.CloseElement();
                }));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
