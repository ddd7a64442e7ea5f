/*
 * Shows campaigns to users with the customers.manage permission and opens a dialog to create new
 * ones. The list loads on initialization and reloads after the dialog returns a campaign; API
 * errors appear as an error snackbar and keep the previous list.
 */
using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using MudBlazor;

namespace Lanverex.UI.Pages.Customers;

[RequirePermission("customers.manage")]
public partial class CampaignsPage : ComponentBase
{
    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private IDialogService Dialogs { get; set; } = default!;

    [Inject]
    private ICampaignClient Campaigns { get; set; } = default!;

    private IReadOnlyList<CampaignDto> _list = [];
    /// <summary>
    /// Starts true so the first render shows loading; LoadAsync clears it even when the call fails,
    /// and nothing sets it again.
    /// </summary>
    private bool _loading = true;

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _list = await Campaigns.GetCampaignsAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task NewAsync()
    {
        var dialog = await Dialogs.ShowAsync<CampaignDialog>(
            "Nueva campaña",
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
        var result = await dialog.Result;

        // Cancelled or non-campaign results do nothing; if any send failed, for example Failed 2
        // of 50 recipients, the summary shows as a warning instead of success.
        if (result is not null && !result.Canceled && result.Data is CampaignDto campaign)
        {
            Snackbar.Add(
                $"Campaña enviada a {campaign.Sent} de {campaign.Recipients} clientes.",
                campaign.Failed == 0 ? Severity.Success : Severity.Warning);
            await LoadAsync();
        }
    }
}
