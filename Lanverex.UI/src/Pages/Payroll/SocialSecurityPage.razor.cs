/*
 * Loads the social security summary for a chosen year and month through the payroll client, and
 * lets the user download that month's Pila file as plain text. Either call shows an API failure as
 * an error snackbar.
 */
using System.Net.Http.Json;
using Lanverex.Contracts;
using Lanverex.UI.Pages.Invoicing;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Lanverex.UI.Pages.Payroll;

[RequirePermission("payroll.run")]
[Route("/nomina/seguridad-social")]
public partial class SocialSecurityPage
{
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private BrowserFiles Files { get; set; } = default!;
    [Inject] private IPayrollClient Payroll { get; set; } = default!;

    /// <summary>
    /// Both default to today's month, and both loaders read them when called.
    /// </summary>
    private int _year = DateTime.Today.Year;
    private int _month = DateTime.Today.Month;
    private SocialSecuritySummaryDto? _data;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // Clearing first means a failed load shows no stale summary from another month.
        _data = null;
        try { _data = await Payroll.GetSocialSecurityAsync(_year, _month); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task DownloadAsync()
    {
        try
        {
            var bytes = await Payroll.GetPilaFileAsync(_year, _month);
            // The month is padded to two digits, so March 2024 gives planilla-2024-03.txt.
            await Files.DownloadAsync(bytes, $"planilla-{_year}-{_month:00}.txt", "text/plain");
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }
}
