/*
 * Admin page that loads every payment method, inactive ones included, when it starts, and opens a
 * dialog to create or edit one. After any dialog that closes without cancelling, the list is
 * fetched again from the server.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>El catálogo de medios de pago del corredor: cada tarjeta muestra cómo pagan los
/// clientes en la caja y deja editarla o crear una nueva.</summary>
[RequirePermission("settings.manage")]
public partial class PaymentsPage : ComponentBase
{
    /// <summary>
    /// Starts empty, so the page can render before loading finishes and stays empty if loading
    /// fails.
    /// </summary>
    private IReadOnlyList<PaymentMethodDto> _methods = [];

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private IStoreClient Stores { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // Only ApiException is caught, and its message is shown as an error snackbar.
        try { _methods = await Stores.GetPaymentMethodsAsync(includeInactive: true); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>Categoría en lenguaje de negocio — la misma de la caja y el reporte.</summary>
    public static string KindLabel(PayMethod kind) => kind switch
    {
        PayMethod.Cash => "Efectivo",
        PayMethod.Card => "Tarjeta",
        PayMethod.Transfer => "Transferencia o billetera",
        PayMethod.GiftCard => "Tarjeta regalo",
        PayMethod.Voucher => "Bono",
        PayMethod.StoreCredit => "Crédito del cliente",
        PayMethod.CustomerCredit => "Saldo a favor",
        PayMethod.Advance => "Anticipo",
        PayMethod.Points => "Puntos del cliente",
        _ => "Otro",
    };

    private async Task EditAsync(PaymentMethodDto? m)
    {
        // Returns silently without "stores.manage", a separate permission from the page's
        // "settings.manage".
        if (!Session.Has("stores.manage")) return;
        var parameters = new DialogParameters<PaymentMethodDialog> { { x => x.Method, m } };
        var dialog = await Dialogs.ShowAsync<PaymentMethodDialog>(m is null ? "Nuevo medio de pago" : m.Name,
            parameters, new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await dialog.Result;
        if (result is null || result.Canceled) return;
        _methods = await Stores.GetPaymentMethodsAsync(includeInactive: true);
        // The dialog returns the string "eliminado" to signal a deletion, which skips the saved
        // message. Any other data, null included, shows it.
        if (result.Data is not string flag || flag != "eliminado")
            Snackbar.Add("Medio de pago guardado.", Severity.Success);
    }
}
