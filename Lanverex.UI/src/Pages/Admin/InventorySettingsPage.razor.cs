/*
 * Loads the retail and party tax settings into a small local form when the page initializes, then
 * writes them back on save. SaveAsync fetches each record again and saves a copy with only the
 * form's fields replaced. Any ApiException from these calls is shown as a snackbar message.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;
namespace Lanverex.UI.Pages.Admin;

[RequirePermission("settings.manage")]
[Route("/admin/inventario")]
public partial class InventorySettingsPage
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IPosExtrasClient Extras { get; set; } = default!;
    [Inject] private ITaxSettingsClient TaxSettings { get; set; } = default!;

    private sealed class Form { public ValuationKind Valuation { get; set; } public int ExpiryDays { get; set; } public bool RequireSupplierTaxData { get; set; } }
    /// <summary>
    /// Stays null if loading failed, which turns SaveAsync into a no-op.
    /// </summary>
    private Form? _f;
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var s = await Extras.GetRetailSettingsAsync();
            var p = await TaxSettings.GetPartySettingsAsync();
            _f = new Form { Valuation = s.Valuation, ExpiryDays = s.ExpiryWarningDays, RequireSupplierTaxData = p.RequireSupplierTaxData };
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task SaveAsync()
    {
        if (_f is null) return;
        _busy = true;
        try
        {
            var f = _f;
            // Fetching the record again means fields that are not on the form go back with their
            // current stored values.
            var s = await Extras.GetRetailSettingsAsync();
            await Extras.SaveRetailSettingsAsync(s with { Valuation = f.Valuation, ExpiryWarningDays = f.ExpiryDays });
            // The two saves are separate calls, so if this part fails, the retail change is
            // already stored.
            var p = await TaxSettings.GetPartySettingsAsync();
            await TaxSettings.SavePartySettingsAsync(p with { RequireSupplierTaxData = f.RequireSupplierTaxData });
            Snackbar.Add("Ajustes guardados.", Severity.Success);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
        finally { _busy = false; }
    }
}
