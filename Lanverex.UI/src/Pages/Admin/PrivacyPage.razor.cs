/*
 * Admin page, gated by the settings.manage permission, that lists privacy data requests with an
 * overview and opens a dialog to add or edit one. LoadAsync refetches both, running on init, on
 * the show-all toggle and after a saved dialog.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

[RequirePermission("settings.manage")]
public partial class PrivacyPage
{
    private IReadOnlyList<DataRequestDto> _items = [];
    private PrivacyOverviewDto? _overview;
    private bool _loading = true;
    /// <summary>
    /// False fetches only open requests.
    /// </summary>
    private bool _all;

    /// <summary>
    /// Unknown types fall back to the generic label.
    /// </summary>
    public static string Kind(DataRequestType kind) => kind switch
    {
        DataRequestType.Query => "Consulta",
        DataRequestType.Complaint => "Reclamo",
        DataRequestType.Update => "Corrección",
        DataRequestType.Deletion => "Supresión",
        DataRequestType.Revocation => "Revocar autorización",
        _ => "Solicitud"
    };

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task AllChanged(bool value)
    {
        _all = value;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            // If this throws, the overview fetch is skipped and the previous overview stays shown.
            _items = await Privacy.GetDataRequestsAsync(openOnly: !_all);
            _overview = await Privacy.GetPrivacyOverviewAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            // Runs even on failure, so loading always ends.
            _loading = false;
        }
    }

    /// <summary>
    /// A null request opens a blank dialog titled for a new request.
    /// </summary>
    private async Task EditAsync(DataRequestDto? request)
    {
        var dialog = await Dialogs.ShowAsync<DataRequestDialog>(
            request is null ? "Nueva solicitud" : $"{Kind(request.Kind)} de {request.HolderName}",
            new DialogParameters<DataRequestDialog> { { x => x.Request, request } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, CloseOnEscapeKey = true });
        var result = await dialog.Result;
        // A cancelled dialog neither reports success nor reloads.
        if (result is not null && !result.Canceled)
        {
            Snackbar.Add("Solicitud guardada.", Severity.Success);
            await LoadAsync();
        }
    }
}
