/*
 * Loads the withholding vouchers of the chosen kind and date range through the withholding client,
 * and reloads them whenever the kind, the range or a fortnight shortcut changes. Each voucher's
 * PDF and the period file for the chosen kind are fetched from the client and then handed to the
 * browser as downloads. API errors are shown as error snackbars, and the page's busy flag is on
 * while the list loads or the period file is built.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Purchases;

/// <summary>Comprobantes de retención del período — los de IVA y los de ISLR, con su archivo para el SENIAT.</summary>
[RequirePermission("reports.view")]
[Route("/compras/comprobantes-retencion")]
public partial class WithholdingVouchersPage
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private BrowserFiles Files { get; set; } = default!;
    [Inject] private IWithholdingClient Withholdings { get; set; } = default!;

    private WithholdingVoucherType _kind = WithholdingVoucherType.Vat;
    /// <summary>
    /// The default range runs from the first day of the current month to today.
    /// </summary>
    private MudBlazor.DateRange _range = new(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today);
    private IReadOnlyList<WithholdingVoucherDto> _vouchers = [];
    private bool _busy;

    private DateOnly From => DateOnly.FromDateTime(_range.Start ?? DateTime.Today);
    /// <summary>
    /// If only a start is picked, the end falls back to it, so a half-picked range asks for that
    /// one day.
    /// </summary>
    private DateOnly To => DateOnly.FromDateTime(_range.End ?? _range.Start ?? DateTime.Today);

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task KindChanged(WithholdingVoucherType kind) { _kind = kind; await LoadAsync(); }

    private async Task RangeChanged(MudBlazor.DateRange range) { _range = range; await LoadAsync(); }

    private async Task FortnightAsync(bool first)
    {
        var anchor = _range.Start ?? DateTime.Today;
        // The shortcut stays in the month of the current start. For example, a start of 20 March
        // with first false gives 16 to 31 March.
        var start = new DateTime(anchor.Year, anchor.Month, first ? 1 : 16);
        var end = first
            ? new DateTime(anchor.Year, anchor.Month, 15)
            : new DateTime(anchor.Year, anchor.Month, DateTime.DaysInMonth(anchor.Year, anchor.Month));
        _range = new MudBlazor.DateRange(start, end);
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _busy = true;
        // On an API error the previous list is kept, and the finally block always clears the busy
        // flag.
        try { _vouchers = await Withholdings.GetWithholdingVouchersAsync(_kind, From, To); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _busy = false; }
    }

    private async Task PdfAsync(WithholdingVoucherDto v)
    {
        try
        {
            var file = await Withholdings.GetWithholdingVoucherPdfAsync(v.Id);
            await Files.DownloadAsync(file.Content, file.FileName, file.ContentType);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task FileAsync()
    {
        _busy = true;
        try
        {
            var file = await Withholdings.GetWithholdingFileAsync(_kind, From, To);
            await Files.DownloadAsync(file.Content, file.FileName, file.ContentType);
            // This check uses the list already loaded, not the downloaded file, and it skips
            // annulled vouchers.
            if (_vouchers.Any(v => !v.Annulled && string.IsNullOrWhiteSpace(v.ControlNumber)))
                Snackbar.Add("Algunas compras no tienen el número de control de la factura: el archivo lleva 0 en ese campo.",
                    Severity.Warning);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _busy = false; }
    }

    private static string Money(decimal v) => v.ToString("N2", CountryFormat.Culture);
}
