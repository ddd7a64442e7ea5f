using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Catalog;

/// <summary>
/// Alta y edición de una retención de la compra: de renta, de IVA o municipal. La tarifa se guarda
/// en porcentaje y el modal la muestra como tal.
/// </summary>
public partial class RetentionDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Inject] private ITaxSettingsClient TaxSettings { get; set; } = default!;

    [Parameter] public RetentionDto? Retention { get; set; }

    private RetentionType _kind = RetentionType.Source;
    private string _name = string.Empty;
    private decimal _rate;
    private decimal _minBase;
    private bool _active = true;
    private bool _busy;
    private string? _error;
    private string? _code;
    private DaneCatalog.Town? _town;

    /// <summary>Pista de la tarifa, que es distinta al porcentaje en la municipal.</summary>
    private string RateHint => _kind switch
    {
        RetentionType.Vat => CountryFormat.Current.FiscalPrinters
            ? "Porcentaje del IVA de la compra (75 % o 100 %)."
            : "Porcentaje del IVA de la compra (normalmente 15 %).",
        RetentionType.Ica => "Por mil expresado en %: 9,66 ‰ = 0,966 %.",
        _ => "Porcentaje sobre la base sin IVA."
    };

    /// <summary>Busca en el catálogo DANE de municipios, sin depender de internet.</summary>
    private Task<IEnumerable<DaneCatalog.Town>> SearchTowns(string? text, CancellationToken ct) =>
        Task.FromResult<IEnumerable<DaneCatalog.Town>>(string.IsNullOrWhiteSpace(text)
            ? DaneCatalog.Towns.Take(20)
            : DaneCatalog.Towns.Where(t => t.Name.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => t.Name.Length).Take(20));

    /// <summary>
    /// With no retention passed, the field defaults stand for a new one.
    /// </summary>
    protected override void OnInitialized()
    {
        var r = Retention;
        if (r is null) return;
        _kind = r.Kind;
        _name = r.Name;
        // Stored as a percentage, so a municipal per-mil rate goes in as 9,66 ‰ = 0.966.
        _rate = r.RatePercent;
        _minBase = r.MinBase;
        _active = r.IsActive;
        _town = DaneCatalog.Find(r.TownCode);
        _code = r.Code;
    }

    private async Task SaveAsync()
    {
        // Disables Guardar until the call ends, so repeated clicks don't send again.
        _busy = true;
        _error = null;
        // Only an ApiException becomes the shown message; other exceptions propagate, and finally
        // still re-enables the button.
        try
        {
            // solo la municipal lleva municipio; solo la de renta lleva código de concepto.
            var townCode = _kind == RetentionType.Ica ? _town?.Code : null;
            string? code = _kind == RetentionType.Source ? _code : null;
            await TaxSettings.SaveRetentionAsync(Retention?.Id, new SaveRetentionRequest(_kind, _name,
                _rate, _minBase, _active, townCode, code));
            // Ok(true) marks a save; deletion closes with Ok("eliminado").
            MudDialog!.Close(DialogResult.Ok(true));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
