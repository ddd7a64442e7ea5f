using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// Retención digitada a mano, estilo factura de papel: tipo, tarifa y base. Las reglas configuradas se
/// eligen con un clic; lo demás se anota aquí. La tarifa se escribe a mano o con los atajos.
/// </summary>
public partial class ManualRetentionDialog
{
    private decimal _base;
    private string _name;

    [Parameter] public IReadOnlyList<RetentionDto> Configured { get; set; } = Array.Empty<RetentionDto>();
    [Parameter] public decimal PurchaseBase { get; set; }
    [Parameter] public decimal PurchaseVat { get; set; }

    /// <summary>Cultura del país para mostrar las tarifas.</summary>
    private static System.Globalization.CultureInfo Culture => CountryFormat.Culture;
    [CascadingParameter] public IMudDialogInstance Dialog { get; set; }

    private RetentionType _kind = RetentionType.Source;
    /// <summary>
    /// ICA rates are per mille: 9.66 on a base of 1,000,000 gives 0.966 % and an amount of 9,660.
    /// </summary>
    private decimal _rate = 2.5m;

    /// <summary>Atajos de tarifa según el tipo. Elegir el tipo pone su porcentaje habitual, pero todo se puede
    /// cambiar a cualquier otra tarifa con la fila auxiliar.</summary>
    private decimal[] Rates => _kind switch
    {
        RetentionType.Vat => new decimal[] { 15, 100 },
        RetentionType.Ica => new decimal[] { 2m, 4.14m, 6.9m, 7, 9.66m, 11.04m, 13.8m },
        _ => new decimal[] { 0.1m, 0.5m, 1, 1.5m, 2, 2.5m, 3, 3.5m, 4, 6, 7, 10, 11, 20 },
    };

    /// <summary>
    /// This runs after parameters are set, and _kind starts as Fuente, so the first base is
    /// PurchaseBase.
    /// </summary>
    protected override void OnInitialized() => _base = SuggestedBase;

    /// <summary>IVA se lee sobre el valor del IVA; ICA/Fuente sobre la compra.</summary>
    private decimal SuggestedBase => _kind == RetentionType.Vat ? PurchaseVat : PurchaseBase;

    /// <summary>El campo del ICA se escribe en tarifa por mil; todo lo demás, en porcentaje.</summary>
    private decimal RatePercent => _kind == RetentionType.Ica ? _rate / 10m : _rate;

    /// <summary>Monto calculado en vivo sobre la base, redondeado al peso.</summary>
    private decimal Amount => Math.Round(_base * RatePercent / 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The label shows _rate as entered, so ICA reads per mille rather than RatePercent.
    /// </summary>
    private string AutoName => _kind switch
    {
        RetentionType.Vat => "RETEIVA " + _rate.ToString("0.##", Culture) + " %",
        RetentionType.Ica => "RETEICA " + _rate.ToString("0.##", Culture) + " X MIL",
        _ => "RETEFUENTE " + _rate.ToString("0.##", Culture) + " %",
    };

    private void KindChanged(RetentionType kind)
    {
        _kind = kind;
        // These are the default rates per kind; the Fuente value must stay equal to the initial
        // _rate.
        _rate = kind switch { RetentionType.Vat => 15m, RetentionType.Ica => 9.66m, _ => 2.5m };
        // Switching kind drops any typed base, so Add then leaves the base unpinned unless the
        // operator edits it again.
        _base = SuggestedBase;
    }

    /// <summary>
    /// Negative rates become zero, and the Add button stays disabled at zero, so a zero rate is
    /// never submitted.
    /// </summary>
    private void SetRate(decimal rate) => _rate = Math.Max(rate, 0m);

    /// <summary>Una configurada ya trae tipo, tarifa y base mínima: se usa tal cual, sin digitar.</summary>
    private void PickConfigured(RetentionDto c) => Dialog.Close(DialogResult.Ok(c.Id));

    private void Add()
    {
        // Nombre libre: lo que ponga la contabilidad; vacío = rótulo automático.
        var name = string.IsNullOrWhiteSpace(_name) ? AutoName : _name.Trim().ToUpperInvariant();
        // La base se fija solo si el operador la cambió; si no, queda sin fijar.
        decimal? anchor = _base != SuggestedBase ? _base : null;
        // The caller gets either a configured Id from PickConfigured or this manual record, and
        // must tell the two apart.
        Dialog.Close(DialogResult.Ok(new PurchaseSheetRetention
        {
            Kind = _kind, Name = name, RatePercent = RatePercent, Base = anchor,
        }));
    }
}
