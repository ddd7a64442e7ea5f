/*
 * Lists promotion rules and coupons, formats their benefit and validity text, and opens edit
 * dialogs. Both lists load at startup and reload after any dialog closes without being canceled;
 * API errors appear as a snackbar message.
 */
using MudBlazor;

using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>
/// Promociones: pestaña de reglas automáticas (horario, producto, marca)
/// y pestaña "Cupones" (código nominal).
/// </summary>
[RequirePermission("promotions.manage")]
public partial class HappyHourPage
{
    private int _tab;
    private IReadOnlyList<PriceRuleDto> _rules = [];
    private IReadOnlyList<CouponDto> _coupons = [];

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            // The calls run in sequence: if fetching the rules throws, coupons are not fetched,
            // and both lists keep their previous contents.
            _rules = await Promotions.GetPromotionRulesAsync();
            _coupons = await Promotions.GetCouponsAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Kind 1 is a percentage off and Kind 2 is a fixed price; any other kind shows buy/pay
    /// quantities. For example, buy 3 pay 2 gives "Lleve 3 pague 2", while buy 2 pay 1 gives "2x1".
    /// </summary>
    private static string Benefit(PriceRuleDto r) => r.Kind switch
    {
        1 => $"{r.Value:0.##} % menos",
        2 => $"Precio {r.Value:N0}",
        _ when r.BuyQuantity == 2 && r.PayQuantity == 1 => "2x1",
        _ => $"Lleve {r.BuyQuantity} pague {r.PayQuantity}",
    };

    /// <summary>
    /// Either date may be missing, so all four null combinations get their own wording.
    /// </summary>
    private static string Validity(CouponDto c) => (c.ValidFrom, c.ValidTo) switch
    {
        (null, null) => "Sin vencimiento",
        (null, var to) => $"Hasta {to:dd/MM/yyyy}",
        (var from, null) => $"Desde {from:dd/MM/yyyy}",
        (var from, var to) => $"{from:dd/MM/yyyy} a {to:dd/MM/yyyy}",
    };

    private async Task EditRuleAsync(PriceRuleDto? rule)
    {
        // A null rule opens the dialog for creating a new promotion, with a fixed title and a null
        // Rule parameter.
        var dialog = await Dialogs.ShowAsync<PriceRuleDialog>(
            rule is null ? "Nueva promoción" : rule.Name,
            new DialogParameters<PriceRuleDialog> { { x => x.Rule, rule } },
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
        var result = await dialog.Result;
        // Canceling the dialog skips the reload, so the lists stay as they were.
        if (result is not null && !result.Canceled)
        {
            await LoadAsync();
        }
    }

    private async Task EditCouponAsync(CouponDto? coupon)
    {
        var dialog = await Dialogs.ShowAsync<CouponDialog>(
            coupon is null ? "Nuevo cupón" : coupon.Code,
            new DialogParameters<CouponDialog> { { x => x.Coupon, coupon } },
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
        var result = await dialog.Result;
        if (result is not null && !result.Canceled)
        {
            await LoadAsync();
        }
    }
}
