/*
 * Shows each seller's progress toward the goal for the month held in _year and _month, which start
 * at today's month. It also opens dialogs to edit a seller or the month's goals. Either dialog,
 * when it is not cancelled, triggers a reload of the goals.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Sales;

/// <summary>
/// Los vendedores contra su meta del mes; cada uno se crea o edita en
/// <see cref="SellerDialog"/>, y las metas en <see cref="SellerGoalsDialog"/>.
/// </summary>
[RequirePermission("sellers.manage")]
[Route("/ventas/vendedores")]
public partial class SellersPage
{
    [Inject] private ISellersClient Sellers { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;

    private int _year = DateTime.Today.Year;
    private int _month = DateTime.Today.Month;
    private SellerGoalsDto? _goals;
    private string? _error;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _error = null;
        try { _goals = await Sellers.GetSellerGoalsAsync(_year, _month); }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task EditAsync(SellerProgressRow? row)
    {
        SellerDto? seller = null;
        if (row is not null)
        {
            // The full seller list is fetched to find the row's seller. If none matches, seller
            // stays null and the dialog opens titled as a new seller.
            try { seller = (await Sellers.GetSellersAsync()).FirstOrDefault(s => s.Id == row.SellerId); }
            catch (ApiException ex) { _error = ex.Message; return; }
        }
        var dialog = await Dialogs.ShowAsync<SellerDialog>(seller?.Name ?? "Nuevo vendedor",
            new DialogParameters<SellerDialog> { { x => x.Seller, seller } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        if ((await dialog.Result) is { Canceled: false }) await LoadAsync();
    }

    private async Task GoalsAsync()
    {
        var dialog = await Dialogs.ShowAsync<SellerGoalsDialog>("Metas del mes",
            new DialogParameters<SellerGoalsDialog> { { x => x.Rows, _goals?.Rows ?? [] }, { x => x.Year, _year }, { x => x.Month, _month } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        if ((await dialog.Result) is { Canceled: false }) await LoadAsync();
    }
}
