/*
 * Dialog for entering and submitting a new daily exchange rate for one rate type. It starts from
 * the type's current rate and keeps the typed value and note in fields bound to the inputs. On
 * save it sends a single SetRateAsync request. A success closes the dialog with the created rate
 * as its result; an API error keeps the dialog open and shows the message below the inputs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>Diálogo para establecer la tasa del día (una por divisa).</summary>
public class SetRateDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// Supplied by the opener. Its Id identifies the rate being set, and its Current value and
    /// CurrencyCode feed the initial amount and the field label.
    /// </summary>
    [Parameter] public ExchangeRateTypeDto RateType { get; set; } = null!;
    /// <summary>Divisa legal viva del Estado: el diálogo muestra "cuánto
    /// &lt;x&gt; por 1 &lt;RateType.CurrencyCode&gt;" en lugar de siempre VES.</summary>
    [Parameter] public string LegalCurrency { get; set; } = "";

    [Inject] private ICurrenciesClient Currencies { get; set; } = null!;

    /// <summary>
    /// Amount of LegalCurrency per one unit of RateType's currency, as typed in the numeric field.
    /// </summary>
    private decimal _value;
    private string? _note;
    private string? _error;
    private bool _busy;

    /// <summary>
    /// With no current rate on record the field starts at 0. Parameters are already assigned when
    /// OnInitialized runs, so RateType can be read here.
    /// </summary>
    protected override void OnInitialized()
    {
        _value = RateType.Current ?? 0m;
    }

    private async Task SaveAsync()
    {
        // The previous error is cleared on every attempt, so a stale message does not stay visible
        // next to a new outcome.
        _busy = true;
        _error = null;
        try
        {
            var created = await Currencies.SetRateAsync(new SetExchangeRateRequest(RateType.Id, _value, null, _note));
            // The caller receives the created rate through DialogResult.Ok. On an ApiException
            // this line is never reached, and the dialog stays open with _error shown.
            MudDialog.Close(DialogResult.Ok(created));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudGrid>(2);
            content.AddComponentParameter(3, "Spacing", 2);
            content.AddAttribute(4, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(5);
                grid.AddComponentParameter(6, "xs", 12);
                grid.AddAttribute(7, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudNumericField<decimal>>(8);
                    item.AddComponentParameter(9, "Variant", Variant.Outlined);
                    item.AddComponentParameter(10, "Margin", Margin.Dense);
                    // The label reads as the amount of legal currency per one foreign unit; for
                    // example, LegalCurrency "VES" with CurrencyCode "USD" gives "VES por 1 USD".
                    item.AddComponentParameter(11, "Label", LegalCurrency + " por 1 " + RateType.CurrencyCode);
                    item.AddComponentParameter(12, "Required", true);
                    item.AddComponentParameter(13, "RequiredError", "Obligatorio");
                    item.AddComponentParameter(14, "Min", 0m);
                    // Shows group separators, at least two and at most eight decimals, with
                    // separator characters taken from the country culture; for example, 36.5
                    // displays as 36.50.
                    item.AddComponentParameter(15, "Format", "#,0.00######");
                    item.AddComponentParameter(16, "Culture", CountryFormat.Culture);
                    item.AddComponentParameter(17, "HideSpinButtons", true);
                    item.AddComponentParameter(18, "AutoFocus", true);
                    item.AddComponentParameter(19, "Value", _value);
                    item.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => _value = v));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(22);
                grid.AddComponentParameter(23, "xs", 12);
                grid.AddAttribute(24, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(25);
                    item.AddComponentParameter(26, "Variant", Variant.Outlined);
                    item.AddComponentParameter(27, "Margin", Margin.Dense);
                    item.AddComponentParameter(28, "Label", "Nota");
                    item.AddComponentParameter(29, "MaxLength", 200);
                    item.AddComponentParameter(30, "Value", _note);
                    item.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _note = v));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            content.CloseComponent();

            // Receives the latest API error. _error is null on a fresh dialog and again as soon as
            // each new save attempt begins.
            content.OpenComponent<ErrorNotice>(33);
            content.AddComponentParameter(34, "Message", _error);
            content.CloseComponent();
        }));
        builder.AddAttribute(35, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(36);
            // Closes the dialog as cancelled, without sending anything.
            actions.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(38, "ChildContent", (RenderFragment)(t => t.AddContent(39, "Cancelar")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(41);
            actions.AddComponentParameter(42, "Variant", Variant.Filled);
            actions.AddComponentParameter(43, "Color", Color.Primary);
            actions.AddComponentParameter(44, "Class", "nx-save-key");
            // Disabled while SaveAsync runs, so a second click cannot submit the same rate twice.
            actions.AddComponentParameter(45, "Disabled", _busy);
            actions.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(47, "ChildContent", (RenderFragment)(t => t.AddContent(48, "Guardar")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
