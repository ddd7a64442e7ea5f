/*
 * Loads the global retail settings once, copies the four scale-label fields into a private Form,
 * and renders them as a card with three bounded numeric fields and a weight/price radio pair. The
 * inputs write straight into that Form through their ValueChanged callbacks, and nothing reaches
 * the server until the save button runs SaveAsync. Saving re-reads the settings, overlays only the
 * scale fields and writes the whole object back. While the first load is pending or has failed,
 * the form is null, so the card shows a skeleton and the save button stays disabled.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Tarjeta Etiquetas de balanza: prefijos de 2 dígitos para identificar una
/// PLU de balanza, los dígitos de PLU y si el código trae peso o precio.
/// </summary>
public class ScaleLabelRulesCard : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IPosExtrasClient Extras { get; set; } = null!;

    /// <summary>
    /// Stays null until the first settings read succeeds; both the render path and SaveAsync treat
    /// null as meaning nothing has been loaded yet.
    /// </summary>
    private Form? _f;
    /// <summary>
    /// True only while a save request is in flight. It disables the save button for that time and
    /// is reset in finally, even when the request fails.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// A failed read only raises an error snackbar and leaves _f null. Nothing here retries the
    /// load, so the card keeps showing the skeleton.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var s = await Extras.GetRetailSettingsAsync();
            _f = new Form
            {
                PrefixFrom = s.ScalePrefixFrom,
                PrefixTo = s.ScalePrefixTo,
                PluDigits = s.ScalePluDigits,
                ValueIsPrice = s.ScaleValueIsPrice,
            };
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>
    /// Checks the prefix range, then persists the edited fields. An API failure shows a warning
    /// snackbar and leaves the form values as typed, so they can be corrected and saved again.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_f is null) return;
        // Equal bounds are allowed and describe a single prefix. For example, from 25 and to 22 is
        // rejected here, before any request is sent.
        if (_f.PrefixTo < _f.PrefixFrom)
        {
            Snackbar.Add("El prefijo «hasta» de la balanza no puede ser menor que el «desde».", Severity.Warning);
            return;
        }
        _busy = true;
        try
        {
            // La config es global (toda la cadena reparte el mismo estado): se
            // lee, se actualiza solo la sección de etiquetas y se escribe.
            var settings = await Extras.GetRetailSettingsAsync();
            // Because the settings are fetched again right before writing, every non-scale field
            // goes back with its current server value rather than the one seen when the card
            // loaded.
            await Extras.SaveRetailSettingsAsync(settings with
            {
                ScalePrefixFrom = _f.PrefixFrom,
                ScalePrefixTo = _f.PrefixTo,
                ScalePluDigits = _f.PluDigits,
                ScaleValueIsPrice = _f.ValueIsPrice,
            });
            Snackbar.Add("Etiquetas de balanza guardadas para todas las cajas.", Severity.Success);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
        finally { _busy = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "nx-card pa-5");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(4, "div");
            card.AddAttribute(5, "class", "d-flex align-center mb-2");
            card.OpenComponent<MudText>(6);
            card.AddComponentParameter(7, "Typo", Typo.h6);
            card.AddComponentParameter(8, "Class", "flex-grow-1");
            card.AddAttribute(9, "ChildContent", (RenderFragment)(t => t.AddContent(10, "Etiquetas de balanza")));
            card.CloseComponent();
            card.OpenComponent<MudButton>(12);
            card.AddComponentParameter(13, "Variant", Variant.Outlined);
            card.AddComponentParameter(14, "Color", Color.Primary);
            card.AddComponentParameter(15, "Size", Size.Small);
            // Save is blocked both before the form exists and while a save is running, so a second
            // click cannot start an overlapping read-modify-write.
            card.AddComponentParameter(16, "Disabled", _f is null || _busy);
            card.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            card.AddAttribute(18, "ChildContent", (RenderFragment)(t => t.AddContent(19, "Guardar etiquetas")));
            card.CloseComponent();
            card.CloseElement();

            // Only the header renders until the settings arrive. Returning here skips the grid,
            // whose fragments dereference _f with the null-forgiving operator.
            if (_f is null)
            {
                card.OpenComponent<MudSkeleton>(20);
                card.AddComponentParameter(21, "Height", "90px");
                card.AddComponentParameter(22, "SkeletonType", SkeletonType.Rectangle);
                card.CloseComponent();
                return;
            }

            card.OpenComponent<MudGrid>(23);
            card.AddComponentParameter(24, "Spacing", 2);
            card.AddAttribute(25, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(26);
                grid.AddComponentParameter(27, "xs", 12);
                grid.AddComponentParameter(28, "sm", 4);
                grid.AddAttribute(29, "ChildContent", (RenderFragment)(item =>
                    NumericField(item, "Prefijo desde", 20, 29, _f!.PrefixFrom, v => _f!.PrefixFrom = v)));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(39);
                grid.AddComponentParameter(40, "xs", 12);
                grid.AddComponentParameter(41, "sm", 4);
                grid.AddAttribute(42, "ChildContent", (RenderFragment)(item =>
                    NumericField(item, "Prefijo hasta", 20, 29, _f!.PrefixTo, v => _f!.PrefixTo = v)));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(52);
                grid.AddComponentParameter(53, "xs", 12);
                grid.AddComponentParameter(54, "sm", 4);
                grid.AddAttribute(55, "ChildContent", (RenderFragment)(item =>
                    NumericField(item, "Dígitos del PLU", 4, 6, _f!.PluDigits, v => _f!.PluDigits = v)));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(65);
                grid.AddComponentParameter(66, "xs", 12);
                grid.AddAttribute(67, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudRadioGroup<bool>>(68);
                    item.AddComponentParameter(69, "Value", _f!.ValueIsPrice);
                    // The radio with value false is the weight reading and the one with value true
                    // is the price reading; the chosen value is written straight to ValueIsPrice.
                    item.AddComponentParameter(70, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _f!.ValueIsPrice = v));
                    item.AddAttribute(71, "ChildContent", (RenderFragment)(group =>
                    {
                        group.OpenComponent<MudRadio<bool>>(72);
                        group.AddComponentParameter(73, "Value", false);
                        group.AddComponentParameter(74, "Color", Color.Primary);
                        group.AddAttribute(75, "ChildContent", (RenderFragment)(r => r.AddMarkupContent(76, "El código trae el peso (gramos)")));
                        group.CloseComponent();
                        group.OpenComponent<MudRadio<bool>>(78);
                        group.AddComponentParameter(79, "Value", true);
                        group.AddComponentParameter(80, "Color", Color.Primary);
                        group.AddAttribute(81, "ChildContent", (RenderFragment)(r => r.AddMarkupContent(82, "El código trae el precio")));
                        group.CloseComponent();
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits one integer numeric field bound through a setter callback. Its sequence numbers start
    /// at 0 because each of its three callers invokes it inside its own ChildContent fragment.
    /// </summary>
    private void NumericField(RenderTreeBuilder builder, string label, int min, int max, int value, Action<int> setValue)
    {
        builder.OpenComponent<MudNumericField<int>>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "Margin", Margin.Dense);
        builder.AddComponentParameter(3, "Label", label);
        builder.AddComponentParameter(4, "Min", min);
        builder.AddComponentParameter(5, "Max", max);
        builder.AddComponentParameter(6, "Value", value);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, setValue));
        builder.CloseComponent();
    }

    /// <summary>
    /// Mutable working copy of the scale fields, kept apart from the settings record. Edits land
    /// here field by field and are only merged into a freshly read settings copy on save.
    /// </summary>
    private sealed class Form
    {
        public int PrefixFrom { get; set; }
        public int PrefixTo { get; set; }
        public int PluDigits { get; set; }
        public bool ValueIsPrice { get; set; }
    }
}
