/*
 * Backs a MudBlazor dialog that creates or edits an integration: its name, permission scopes,
 * warehouses, price list and per-minute rate. When an Integration is passed in, OnInitialized
 * copies its values over the defaults. SaveAsync builds one request and calls create or update,
 * depending on whether Integration was null. On success it closes the dialog with the returned
 * object; on an ApiException it stays open and shows the message.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Admin;

public partial class IntegrationDialog
{
    /// <summary>
    /// Null means create mode; OnInitialized and SaveAsync both branch on it.
    /// </summary>
    [Parameter]
    public IntegrationDto? Integration { get; set; }

    /// <summary>Bodegas del tenant.</summary>
    [Parameter]
    public IReadOnlyList<WarehouseDto> Warehouses { get; set; } = Array.Empty<WarehouseDto>();

    /// <summary>Tipos de precio configurados en el tenant.</summary>
    [Parameter]
    public IReadOnlyList<PriceListDto> PriceLists { get; set; } = Array.Empty<PriceListDto>();

    private string _name = string.Empty;

    // Los lectores de catálogo e inventario vienen marcados: casi toda
    // integración los necesita, y partir sin ellos suele ser un olvido.
    private readonly HashSet<string> _scopes = new() { "catalogo.leer", "inventario.leer" };
    private IReadOnlyCollection<Guid> _warehouses = Array.Empty<Guid>();
    private int _rate = 120;

    private Guid? _priceList;
    private string? _error;
    private bool _busy;

    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = null!;

    [Inject]
    private IIntegrationsClient Integrations { get; set; } = null!;

    protected override void OnInitialized()
    {
        if (Integration is null)
        {
            return;
        }

        _name = Integration.Name;
        // Clearing first stops the preselected default scopes from surviving when the edited
        // integration lacks them.
        _scopes.Clear();
        _scopes.UnionWith(Integration.Scopes);
        _warehouses = Integration.Warehouses;
        _priceList = Integration.PriceListId;
        _rate = Integration.RatePerMinute;
    }

    /// <summary>
    /// Returns an empty string for ids not found in Warehouses.
    /// </summary>
    private string WarehouseName(Guid id) =>
        Warehouses.FirstOrDefault(w => w.Id == id)?.Name ?? "";

    private void Toggle(string scope, bool on)
    {
        if (on)
        {
            _scopes.Add(scope);
        }
        else
        {
            _scopes.Remove(scope);
        }
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;

        try
        {
            // Scopes are sent in IntegrationScopeNames.All order, and any entry in _scopes not
            // listed there is dropped.
            var request = new SaveIntegrationRequest(
                _name,
                IntegrationScopeNames.All.Select(s => s.Item1).Where(_scopes.Contains).ToList(),
                _warehouses.ToList(),
                _priceList,
                _rate);

            object result = Integration is null
                ? await Integrations.CreateIntegrationAsync(request)
                : await Integrations.UpdateIntegrationAsync(Integration.Id, request);

            MudDialog.Close(DialogResult.Ok(result));
        }
        catch (ApiException ex)
        {
            // The dialog stays open so the user can retry; the finally block resets _busy whether
            // or not the save succeeded.
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
