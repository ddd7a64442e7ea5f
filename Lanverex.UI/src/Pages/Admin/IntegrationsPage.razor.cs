/*
 * Lists the API integrations and lets the user create, edit, rotate the key of, or revoke one.
 * Edits go through IntegrationDialog, which gets the warehouses and price lists fetched just
 * before it opens. When a create returns an IntegrationKeyDto, or a rotation returns a new key,
 * ShowKeyAsync opens the key dialog before the list reloads. API failures land in _error.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Las integraciones de la API: se crean o editan en <see cref="IntegrationDialog"/>, y una
/// llave nueva (al crear o al cambiarla) se muestra una sola vez en <see cref="IntegrationKeyDialog"/>.
/// </summary>
[RequirePermission("integrations.manage")]
[Route("/admin/integraciones")]
public partial class IntegrationsPage
{
    [Inject] private IIntegrationsClient Integrations { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;

    private IReadOnlyList<IntegrationDto> _items = [];
    /// <summary>
    /// Starts true so the first render shows loading before OnInitializedAsync finishes.
    /// </summary>
    private bool _loading = true;
    private string? _error;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true;
        try { _items = await Integrations.GetIntegrationsAsync(); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    private async Task EditAsync(IntegrationDto? integration)
    {
        try
        {
            var warehouses = await Stores.GetWarehousesAsync();
            var lists = await Stores.GetPriceListsAsync();
            var dialog = await Dialogs.ShowAsync<IntegrationDialog>(integration?.Name ?? "Nueva integración",
                new DialogParameters<IntegrationDialog> { { x => x.Integration, integration }, { x => x.Warehouses, warehouses }, { x => x.PriceLists, lists } },
                new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
            var result = await dialog.Result;
            // A result that carries an IntegrationKeyDto means a key was issued. The key dialog is
            // awaited first, and the reload follows on the next line. Any other non-cancelled
            // result only reloads.
            if (result is { Canceled: false, Data: IntegrationKeyDto created }) await ShowKeyAsync(created);
            if (result is { Canceled: false }) await LoadAsync();
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task RotateAsync(IntegrationDto integration)
    {
        try
        {
            // The new key is shown before the reload. If the rotation throws, no dialog opens and
            // the list is not reloaded.
            await ShowKeyAsync(await Integrations.RotateIntegrationKeyAsync(integration.Id));
            await LoadAsync();
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// BackdropClick = false stops a click outside from closing the dialog. The returned task
    /// completes only when the key dialog is closed.
    /// </summary>
    private async Task ShowKeyAsync(IntegrationKeyDto key) =>
        await (await Dialogs.ShowAsync<IntegrationKeyDialog>("Llave de " + key.Integration.Name,
            new DialogParameters<IntegrationKeyDialog> { { x => x.Key, key.Key }, { x => x.Name, key.Integration.Name } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, BackdropClick = false })).Result;

    private async Task RevokeAsync(IntegrationDto integration)
    {
        // Anything but an explicit true, including null from dismissing the prompt, stops here.
        if (await Dialogs.ConfirmAsync("Revocar " + integration.Name,
                "La llave deja de funcionar para siempre y no se puede deshacer.", "Revocar", tone: ConfirmTone.Danger) != true) return;
        await RunAsync(() => Integrations.RevokeIntegrationAsync(integration.Id));
    }

    /// <summary>
    /// Runs a call that returns the changed integration, ignores that value, and reloads the whole
    /// list instead.
    /// </summary>
    private async Task RunAsync(Func<Task<IntegrationDto>> action)
    {
        _error = null;
        try { await action(); await LoadAsync(); }
        catch (ApiException ex) { _error = ex.Message; }
    }
}
