/*
 * Loads the cashier-shift fraud limits through IFraudClient, lets the user edit them in a local
 * mutable copy, and saves them back from a MudBlazor dialog. OnInitializedAsync fetches the DTO
 * and copies it into Model. Until that copy exists, the content shows an indeterminate progress
 * bar and the save button stays disabled. The render tree is built by hand: BuildRenderTree hosts
 * a MudDialog whose content and action areas are delegated to RenderContent and RenderActions, and
 * RenderLimit emits each numeric limit. SaveAsync turns the copy back into a DTO and closes the
 * dialog with the server's reply, while any ApiException message is shown through ErrorNotice.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Reports;

public class FraudRulesDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private IFraudClient Fraud { get; set; } = default!;

    // Copia editable de las reglas; se convierte al DTO al guardar.
    private Model? _m;
    /// <summary>
    /// Holds the message of the last ApiException from loading or saving; each save attempt clears
    /// it, and ErrorNotice renders it at the bottom of the content.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True while a save request is in flight; the save button reads it so a second submit cannot
    /// start meanwhile.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Mirrors FraudRulesDto field by field. ToDto passes the values positionally, so its argument
    /// order must match the DTO constructor, and a new rule has to be added to both From and ToDto.
    /// </summary>
    private sealed class Model
    {
        public bool Enabled { get; set; }
        public int MaxReturns { get; set; }
        public int MaxDiscounts { get; set; }
        public int MaxDrawerNoSale { get; set; }
        public int MaxLinesRemoved { get; set; }
        public int MaxPriceChanges { get; set; }
        public int MaxVoidedItems { get; set; }
        public int MaxCourtesies { get; set; }
        public int MaxDraftsCancelled { get; set; }
        public int MaxQuantityReduced { get; set; }
        public int MaxAfterPreBill { get; set; }
        public int MaxSameAuthorizer { get; set; }

        public static Model From(FraudRulesDto r) => new()
        {
            Enabled = r.Enabled,
            MaxReturns = r.MaxReturns,
            MaxDiscounts = r.MaxDiscounts,
            MaxDrawerNoSale = r.MaxDrawerNoSale,
            MaxLinesRemoved = r.MaxLinesRemoved,
            MaxPriceChanges = r.MaxPriceChanges,
            MaxVoidedItems = r.MaxVoidedItems,
            MaxCourtesies = r.MaxCourtesies,
            MaxDraftsCancelled = r.MaxDraftsCancelled,
            MaxQuantityReduced = r.MaxQuantityReduced,
            MaxAfterPreBill = r.MaxAfterPreBill,
            MaxSameAuthorizer = r.MaxSameAuthorizer,
        };

        public FraudRulesDto ToDto() => new(
            Enabled, MaxReturns, MaxDiscounts, MaxDrawerNoSale, MaxLinesRemoved,
            MaxPriceChanges, MaxVoidedItems, MaxCourtesies, MaxDraftsCancelled,
            MaxQuantityReduced, MaxAfterPreBill, MaxSameAuthorizer);
    }

    /// <summary>
    /// If loading throws ApiException, _m stays null, so the progress bar keeps showing next to the
    /// error and saving stays impossible. Other exception types are not caught here.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var r = await Fraud.GetFraudRulesAsync();
            _m = Model.From(r);
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        // The finally block resets _busy whether the save succeeds or fails, which re-enables the
        // button after an error.
        try
        {
            // Only reachable after a successful load, because the button is disabled while _m is
            // null. The dialog result carries the DTO the server returned, not the local copy.
            var saved = await Fraud.SaveFraudRulesAsync(_m!.ToDto());
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenComponent<DirtyGuard>(0);
        b.CloseComponent();

        // A null model means the load has not finished yet or has failed.
        if (_m is null)
        {
            b.OpenComponent<MudProgressLinear>(1);
            b.AddComponentParameter(2, "Indeterminate", true);
            b.CloseComponent();
        }
        else
        {
            b.OpenComponent<MudSwitch<bool>>(3);
            b.AddComponentParameter(4, "Color", Color.Primary);
            b.AddComponentParameter(5, "Label", "Vigilar los turnos y avisar al dueño");
            b.AddComponentParameter(6, "Value", _m.Enabled);
            // The callback writes straight into the model. Because it is created with this as
            // receiver, the component re-renders afterward, so the limit fields' Disabled state
            // follows the switch immediately.
            b.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _m!.Enabled = v));
            b.CloseComponent();

            b.OpenComponent<MudText>(8);
            b.AddComponentParameter(9, "Typo", Typo.subtitle2);
            b.AddComponentParameter(10, "Class", "mt-3 mb-1");
            b.AddAttribute(11, "ChildContent", (RenderFragment)(t =>
                t.AddContent(0, "Máximo normal por cajero en un turno (0 = no vigilar)")));
            b.CloseComponent();

            b.OpenComponent<MudGrid>(12);
            b.AddComponentParameter(13, "Spacing", 2);
            b.AddAttribute(14, "ChildContent", (RenderFragment)RenderLimits);
            b.CloseComponent();

            b.OpenComponent<MudText>(15);
            b.AddComponentParameter(16, "Typo", Typo.caption);
            b.AddComponentParameter(17, "Class", "nx-text-muted mt-2 d-block");
            b.AddAttribute(18, "ChildContent", (RenderFragment)(t =>
                t.AddContent(0, "Al guardar, el dueño recibe un aviso con lo que cambió.")));
            b.CloseComponent();
        }

        b.OpenComponent<ErrorNotice>(19);
        b.AddComponentParameter(20, "Message", _error);
        b.CloseComponent();
    }

    /// <summary>
    /// Values are read from m at render time, but each setter captures _m and writes into that same
    /// instance. Region indexes 0 to 10 give every limit its own sequence-number scope.
    /// </summary>
    private void RenderLimits(RenderTreeBuilder g)
    {
        var m = _m!;
        RenderLimit(g, 0, "Devoluciones o anulaciones", m.MaxReturns, v => _m!.MaxReturns = v);
        RenderLimit(g, 1, "Descuentos", m.MaxDiscounts, v => _m!.MaxDiscounts = v);
        RenderLimit(g, 2, "Cajón abierto sin venta", m.MaxDrawerNoSale, v => _m!.MaxDrawerNoSale = v);
        RenderLimit(g, 3, "Productos quitados de la venta", m.MaxLinesRemoved, v => _m!.MaxLinesRemoved = v);
        RenderLimit(g, 4, "Cambios de precio", m.MaxPriceChanges, v => _m!.MaxPriceChanges = v);
        RenderLimit(g, 5, "Platos anulados", m.MaxVoidedItems, v => _m!.MaxVoidedItems = v);
        RenderLimit(g, 6, "Cortesías", m.MaxCourtesies, v => _m!.MaxCourtesies = v);
        RenderLimit(g, 7, "Ventas vaciadas", m.MaxDraftsCancelled, v => _m!.MaxDraftsCancelled = v);
        RenderLimit(g, 8, "Cantidades reducidas", m.MaxQuantityReduced, v => _m!.MaxQuantityReduced = v);
        RenderLimit(g, 9, "Anulaciones después de la precuenta", m.MaxAfterPreBill, v => _m!.MaxAfterPreBill = v);
        RenderLimit(g, 10, "Autorizaciones del mismo supervisor", m.MaxSameAuthorizer, v => _m!.MaxSameAuthorizer = v);
    }

    /// <summary>
    /// The region lets every call reuse sequence numbers 0 to 3 without the diff confusing one
    /// limit's frames with another's.
    /// </summary>
    private void RenderLimit(RenderTreeBuilder g, int region, string label, int value, Action<int> set)
    {
        g.OpenRegion(region);
        g.OpenComponent<MudItem>(0);
        g.AddComponentParameter(1, "xs", 12);
        g.AddComponentParameter(2, "sm", 6);
        g.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudNumericField<int>>(0);
            item.AddComponentParameter(1, "Label", label);
            // Min 0 keeps limits non-negative, and per the heading 0 means the rule is not
            // watched. Immediate pushes each keystroke into the model rather than waiting for
            // blur.
            item.AddComponentParameter(2, "Min", 0);
            item.AddComponentParameter(3, "Variant", Variant.Outlined);
            item.AddComponentParameter(4, "Margin", Margin.Dense);
            item.AddComponentParameter(5, "Immediate", true);
            // When monitoring is switched off, every limit becomes read-only but keeps its value,
            // which is still sent on save.
            item.AddComponentParameter(6, "Disabled", !_m!.Enabled);
            item.AddComponentParameter(7, "Value", value);
            item.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<int>(this, set));
            item.CloseComponent();
        }));
        g.CloseComponent();
        g.CloseRegion();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        // Cancel closes without a result and without calling the client, so edits held in _m are
        // simply dropped.
        b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddAttribute(2, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Cancelar")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(3);
        b.AddComponentParameter(4, "Variant", Variant.Filled);
        b.AddComponentParameter(5, "Color", Color.Primary);
        // Blocked while a save is running and until the rules have loaded.
        b.AddComponentParameter(6, "Disabled", _busy || _m is null);
        b.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        b.AddAttribute(8, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Guardar")));
        b.CloseComponent();
    }
}
