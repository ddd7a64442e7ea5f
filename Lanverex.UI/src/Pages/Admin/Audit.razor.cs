/*
 * Backs an admin audit-log grid. At start it fetches the action names for the filter, sorted by
 * catalog display name. Each grid page is then requested with the current date range, selected
 * actions, search text and paging, and admin client errors show as snackbar messages.
 */
namespace Lanverex.UI.Pages.Admin;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

public partial class Audit
{
    [Inject] ISnackbar Snackbar { get; set; } = default!;
    [Inject] ClientSession Session { get; set; } = default!;
    [Inject] IAdminClient Admin { get; set; } = default!;
    /// <summary>
    /// Defaults to seven days ending today, from today minus 6 through today.
    /// </summary>
    private DateRange _range = new(DateTime.Today.AddDays(-6), DateTime.Today);
    private HashSet<string> _actions = new();
    private IReadOnlyList<string> _actionOptions = [];
    private MudDataGrid<AuditEntryDto>? _grid;
    private string? _search;

    protected override async Task OnInitializedAsync()
    {
        // Without audit.view the action options stay empty.
        if (!Session.Has("audit.view"))
        {
            return;
        }

        try
        {
            var all = await Admin.GetAuditActionsAsync();
            _actionOptions = [.. all.OrderBy(a => AuditCatalog.Describe(a).Name)];
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    private async Task<GridData<AuditEntryDto>> LoadAsync(GridState<AuditEntryDto> state, CancellationToken ct)
    {
        try
        {
            var page = await Admin.QueryAuditAsync(
                new AuditQuery(
                    DateOnly.FromDateTime(_range.Start ?? DateTime.Today),
                    DateOnly.FromDateTime(_range.End ?? DateTime.Today),
                    _actions.Count > 0 ? [.. _actions] : null,
                    string.IsNullOrWhiteSpace(_search) ? null : _search,
                    state.Page,
                    state.PageSize),
                ct);
            return new GridData<AuditEntryDto> { Items = page.Items, TotalItems = page.Total };
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
            // On failure the grid gets an empty page with zero total.
            return new GridData<AuditEntryDto> { Items = [], TotalItems = 0 };
        }
    }

    /// <summary>
    /// Does nothing until the grid reference is set.
    /// </summary>
    private Task ReloadAsync() => _grid?.ReloadServerData() ?? Task.CompletedTask;
    private Task SearchKeyAsync(KeyboardEventArgs e) => e.Key == "Enter" ? ReloadAsync() : Task.CompletedTask;
}
