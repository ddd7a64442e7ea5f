/*
 * Creates or edits a zone in a MudBlazor dialog: initialization copies an existing zone into local
 * fields, and saving sends them through the injected client, then closes with the saved result or
 * keeps the API error.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

public partial class ZoneDialog
{
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>Zona a editar — null si es alta nueva.</summary>
    [Parameter]
    public ZoneDto? Zone { get; set; }

    [Inject]
    private IRestaurantClient Rest { get; set; } = default!;

    private string? _name;
    /// <summary>
    /// A new zone starts with sort order 10 and active.
    /// </summary>
    private int _order = 10;
    private bool _active = true;
    private string? _error;

    protected override void OnInitialized()
    {
        if (Zone is not null)
        {
            _name = Zone.Name;
            _order = Zone.SortOrder;
            _active = Zone.IsActive;
        }
    }

    private async Task SaveAsync()
    {
        try
        {
            // The id is null when no zone was passed in; a null name is sent as empty.
            var saved = await Rest.SaveZoneAsync(
                Zone?.Id,
                new SaveZoneRequest(_name ?? "", _order, _active));
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught, so the dialog stays open and shows the message.
            _error = ex.Message;
        }
    }
}
