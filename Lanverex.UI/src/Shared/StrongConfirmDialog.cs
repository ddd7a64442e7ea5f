/*
 * Presents a MudBlazor dialog that holds back a heavy operation until three inputs are in place: a
 * non-blank reason, the operation number typed back, and a seller when the seller mode requires
 * one. Pages call ShowAsync, which opens the dialog and waits for its result. The confirm button
 * calls RunAsync, which hands the trimmed inputs to the page's Run callback and closes the dialog
 * with an Ok result only when that callback returns true. The content is split into render
 * regions, and the route, facts and seller sections appear only when their data is present.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
namespace Lanverex.UI.Shared;

/// <summary>
/// La confirmación de las operaciones fuertes, sea entre bodegas, en caja o en el mostrador:
/// quién, de dónde y a dónde; un motivo en palabras; y el número de la operación escrito, no marcado.
/// </summary>
public class StrongConfirmDialog : ComponentBase
{
    private const string WarnIcon = "<path d=\"M12 5.99 19.53 19H4.47L12 5.99M2.74 18c-.77 1.33.19 3 1.73 3h15.06c1.54 0 2.5-1.67 1.73-3L13.73 4.99c-.77-1.33-2.69-1.33-3.46 0L2.74 18zM11 11v2c0 .55.45 1 1 1s1-.45 1-1v-2c0-.55-.45-1-1-1s-1 .45-1 1zm0 5h2v2h-2z\"/>";
    private const string ArrowIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M5 13h11.17l-4.88 4.88c-.39.39-.39 1.03 0 1.42.39.39 1.02.39 1.41 0l6.59-6.59c.39-.39.39-1.02 0-1.41l-6.58-6.6c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41L16.17 11H5c-.55 0-1 .45-1 1s.45 1 1 1z\"/>";

    /// <summary>
    /// The trimmed typed text is compared to Number ignoring case, so with Number "TR-104", typing
    /// " tr-104 " matches but "TR104" does not.
    /// </summary>
    [Parameter, EditorRequired] public string Number { get; set; } = "";
    [Parameter, EditorRequired] public string Intro { get; set; } = "";
    [Parameter] public string? From { get; set; }
    [Parameter] public string? To { get; set; }
    /// <summary>
    /// Entries whose Value is null, empty or whitespace are dropped when rendered, but the list
    /// element itself still appears whenever Facts has any entry.
    /// </summary>
    [Parameter] public IReadOnlyList<(string Label, string Value)> Facts { get; set; } = Array.Empty<(string, string)>();
    [Parameter] public IReadOnlyList<StrongConfirmLine> Lines { get; set; } = Array.Empty<StrongConfirmLine>();

    /// <summary>Vacío cuando la operación se cierra sin vendedor.</summary>
    [Parameter] public PosSellersDto? Sellers { get; set; }
    [Parameter] public string SellerLabel { get; set; } = "Vendedor";

    [Parameter] public string ActionText { get; set; } = "Confirmar";
    [Parameter] public string ActionIcon { get; set; } = "<path d=\"M4.47 21h15.06c1.54 0 2.5-1.67 1.73-3L13.73 4.99c-.77-1.33-2.69-1.33-3.46 0L2.74 18c-.77 1.33.19 3 1.73 3zM12 14c-.55 0-1-.45-1-1v-2c0-.55.45-1 1-1s1 .45 1 1v2c0 .55-.45 1-1 1zm1 4h-2v-2h2v2z\"/>";

    /// <summary>Devuelve true si la operación quedó lista y se cierra el cuadro.</summary>
    [Parameter, EditorRequired] public Func<StrongConfirmResult, Task<bool>> Run { get; set; } = _ => Task.FromResult(false);

    /// <summary>
    /// Supplied by the MudBlazor dialog host; Close and Cancel on it end the dialog that ShowAsync
    /// is awaiting.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    private string _reason = "";
    private string _typed = "";
    /// <summary>
    /// Null until a seller is picked; clearing the select, which is possible only when a seller is
    /// not required, sets it back to null.
    /// </summary>
    private Guid? _seller;

    private string? _error;
    private bool _busy;

    /// <summary>
    /// The ?? "" keeps the comparison working if the bound text was set to null.
    /// </summary>
    private bool NumberMatches => string.Equals((_typed ?? "").Trim(), Number, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A seller counts as missing only in Required mode; with Sellers null or any other mode, no
    /// choice is needed.
    /// </summary>
    private bool SellerMissing => Sellers is { Mode: SellerModeKind.Required } && _seller is null;
    /// <summary>
    /// Both RunAsync and the confirm button's Disabled state use this, so they agree on when
    /// confirming is allowed; a reason of only spaces does not count.
    /// </summary>
    private bool Ready => !string.IsNullOrWhiteSpace(_reason) && NumberMatches && !SellerMissing;

    /// Lo llama la página: abre el cuadro y dice si la operación se llevó a cabo.
    public static async Task<bool> ShowAsync(IDialogService dialogs, string title, DialogParameters<StrongConfirmDialog> parameters)
    {
        // BackdropClick is off, so a click outside does not dismiss; only the close button, Volver
        // or a successful Run ends the dialog.
        var dialog = await dialogs.ShowAsync<StrongConfirmDialog>(
            title, parameters,
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, BackdropClick = false, CloseButton = true });
        var result = await dialog.Result;
        // Volver and the close button cancel, which makes this false; only the Ok(true) from
        // RunAsync makes it true.
        return result is { Canceled: false };
    }

    private async Task RunAsync()
    {
        // Checked again here so the method refuses to run if it is invoked while the inputs are
        // incomplete.
        if (!Ready) return;
        // While busy both buttons are disabled, and the previous error is cleared before each new
        // attempt.
        _busy = true;
        _error = null;
        try
        {
            // Reason and typed number are passed trimmed; the seller is passed as chosen, null
            // when none was picked.
            if (await Run(new StrongConfirmResult(_reason.Trim(), _typed.Trim(), _seller)))
                MudDialog.Close(DialogResult.Ok(true));
        }
        catch (ApiException ex)
        {
            // The message goes to the ErrorNotice below the content and the dialog stays open, so
            // the user can correct the inputs and try again.
            _error = ex.Message;
        }
        finally { _busy = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        // The method groups are cast to RenderFragment so MudDialog draws its content and action
        // areas from this component's current state.
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "nx-strong-confirm");

        // Each region gets its own sequence-number space, so the helper methods can restart their
        // numbering at 0 without clashing with each other or with this method.
        b.OpenRegion(2);
        RenderWarning(b);
        b.CloseRegion();

        // The route row needs both ends; with only one of From or To set, it is left out entirely.
        if (From is not null && To is not null)
        {
            b.OpenRegion(3);
            RenderRoute(b);
            b.CloseRegion();
        }

        if (Facts.Count > 0)
        {
            b.OpenRegion(4);
            RenderFacts(b);
            b.CloseRegion();
        }

        b.OpenRegion(5);
        RenderLines(b);
        b.CloseRegion();

        // Skipped when Sellers is null or its mode is Off; in those cases SellerMissing is also
        // false, so a hidden select never blocks confirming.
        if (Sellers is { } sellers && sellers.Mode != SellerModeKind.Off)
        {
            b.OpenRegion(6);
            RenderSellers(b, sellers);
            b.CloseRegion();
        }

        b.OpenRegion(7);
        RenderInputs(b);
        b.CloseRegion();

        b.CloseElement();

        // Rendered outside the content div and always given _error, which is null when there is
        // nothing to show.
        b.OpenComponent<ErrorNotice>(8);
        b.AddComponentParameter(9, "Message", _error);
        b.CloseComponent();
    }

    private void RenderWarning(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "nx-strong-confirm-warn");
        b.OpenComponent<MudIcon>(2);
        b.AddComponentParameter(3, "Icon", WarnIcon);
        b.AddComponentParameter(4, "Size", Size.Small);
        b.CloseComponent();
        b.OpenElement(5, "div");
        b.AddContent(6, Intro);
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderRoute(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "nx-transfer-head mt-3");

        b.OpenElement(2, "div");
        b.AddMarkupContent(3, "<span>Desde</span>");
        b.OpenElement(4, "strong");
        b.AddContent(5, From);
        b.CloseElement();
        b.CloseElement();

        b.OpenComponent<MudIcon>(6);
        b.AddComponentParameter(7, "Icon", ArrowIcon);
        b.CloseComponent();

        b.OpenElement(8, "div");
        b.AddMarkupContent(9, "<span>Hacia</span>");
        b.OpenElement(10, "strong");
        b.AddContent(11, To);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderFacts(RenderTreeBuilder b)
    {
        b.OpenElement(0, "dl");
        b.AddAttribute(1, "class", "nx-facts mt-3");
        foreach (var (label, value) in Facts.Where(f => !string.IsNullOrWhiteSpace(f.Value)))
        {
            b.OpenElement(2, "dt");
            b.AddContent(3, label);
            b.CloseElement();
            b.OpenElement(4, "dd");
            b.AddContent(5, value);
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// The table is drawn even when Lines is empty; its footer then reads "0 productos" with a zero
    /// total.
    /// </summary>
    private void RenderLines(RenderTreeBuilder b)
    {
        b.OpenComponent<MudSimpleTable>(0);
        b.AddComponentParameter(1, "Dense", true);
        b.AddComponentParameter(2, "Elevation", 0);
        b.AddComponentParameter(3, "Class", "mt-3 nx-strong-confirm-lines");
        b.AddAttribute(4, "ChildContent", (RenderFragment)(table =>
        {
            table.AddMarkupContent(0, "<thead><tr><th>Producto</th><th class=\"num\">Cantidad</th><th>Lote o series</th></tr></thead>");

            table.OpenElement(1, "tbody");
            foreach (var line in Lines)
            {
                table.OpenElement(2, "tr");
                table.OpenElement(3, "td");
                table.AddContent(4, line.Name);
                table.AddContent(5, " ");
                table.OpenElement(6, "span");
                table.AddAttribute(7, "class", "nx-text-muted");
                table.AddContent(8, line.Code);
                table.CloseElement();
                table.CloseElement();
                table.OpenElement(9, "td");
                table.AddAttribute(10, "class", "num");
                // Quantities in rows and in the footer total are both formatted with PosState.Qty,
                // so they read alike.
                table.AddContent(11, PosState.Qty(line.Quantity));
                table.CloseElement();
                table.OpenElement(12, "td");
                // A line without Extra shows a dash instead of an empty cell.
                table.AddContent(13, line.Extra ?? "—");
                table.CloseElement();
                table.CloseElement();
            }
            table.CloseElement();

            table.OpenElement(14, "tfoot");
            table.OpenElement(15, "tr");
            table.OpenElement(16, "td");
            table.OpenElement(17, "strong");
            table.AddContent(18, Lines.Count);
            table.AddContent(19, " ");
            // The singular is used only for exactly one line; zero and two or more take the
            // plural.
            table.AddContent(20, Lines.Count == 1 ? "producto" : "productos");
            table.CloseElement();
            table.CloseElement();
            table.OpenElement(21, "td");
            table.AddAttribute(22, "class", "num");
            table.OpenElement(23, "strong");
            table.AddContent(24, PosState.Qty(Lines.Sum(l => l.Quantity)));
            table.CloseElement();
            table.CloseElement();
            // The empty cell keeps the footer aligned with the three header columns.
            table.AddMarkupContent(25, "<td></td>");
            table.CloseElement();
            table.CloseElement();
        }));
        b.CloseComponent();
    }

    private void RenderSellers(RenderTreeBuilder b, PosSellersDto sellers)
    {
        // Required mode adds an asterisk to the label and turns off Clearable, so once chosen a
        // seller can only be swapped, not removed.
        var required = sellers.Mode == SellerModeKind.Required;
        b.OpenComponent<MudSelect<Guid?>>(0);
        b.AddComponentParameter(1, "Label", required ? SellerLabel + " *" : SellerLabel);
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Margin", Margin.Dense);
        b.AddComponentParameter(4, "Clearable", !required);
        b.AddComponentParameter(5, "Class", "mt-3");
        b.AddComponentParameter(6, "Value", _seller);
        // Writing _seller triggers a re-render, which re-evaluates Ready and the confirm button's
        // Disabled state.
        b.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _seller = value));
        b.AddAttribute(8, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var option in sellers.Sellers)
            {
                items.OpenComponent<MudSelectItem<Guid?>>(0);
                // Cast to Guid? to match the select's value type, so the chosen item compares
                // equal to _seller.
                items.AddComponentParameter(1, "Value", (Guid?)option.Id);
                items.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
                {
                    item.AddContent(0, option.Code);
                    item.AddMarkupContent(1, " · ");
                    item.AddContent(2, option.Name);
                }));
                items.CloseComponent();
            }
        }));
        b.CloseComponent();
    }

    private void RenderInputs(RenderTreeBuilder b)
    {
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Label", "Motivo *");
        b.AddComponentParameter(2, "Variant", Variant.Outlined);
        b.AddComponentParameter(3, "Margin", Margin.Dense);
        b.AddComponentParameter(4, "Lines", 2);
        b.AddComponentParameter(5, "MaxLength", 500);
        b.AddComponentParameter(6, "AutoGrow", true);
        // Immediate updates _reason on each keystroke, so the confirm button enables as soon as
        // the inputs are complete rather than when the field loses focus.
        b.AddComponentParameter(7, "Immediate", true);
        b.AddComponentParameter(8, "Class", "mt-3");
        b.AddComponentParameter(9, "Value", _reason);
        b.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _reason = value));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(11);
        b.AddComponentParameter(12, "Label", $"Escriba {Number} para confirmar *");
        b.AddComponentParameter(13, "Variant", Variant.Outlined);
        b.AddComponentParameter(14, "Margin", Margin.Dense);
        b.AddComponentParameter(15, "Immediate", true);
        b.AddComponentParameter(16, "MaxLength", 40);
        b.AddComponentParameter(17, "Class", "mt-3");
        // Turning autocomplete off keeps the browser from offering earlier entries, so the number
        // has to be typed.
        b.AddAttribute(18, "autocomplete", "off");
        b.AddComponentParameter(19, "Value", _typed);
        b.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _typed = value));
        b.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        // Volver cancels the dialog, which makes ShowAsync return false, and is disabled while Run
        // is pending.
        b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddComponentParameter(2, "Disabled", _busy);
        b.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Volver")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(4);
        b.AddComponentParameter(5, "Variant", Variant.Filled);
        b.AddComponentParameter(6, "Color", Color.Error);
        b.AddComponentParameter(7, "StartIcon", ActionIcon);
        // Disabled while Run is pending or while any of the three inputs is incomplete.
        b.AddComponentParameter(8, "Disabled", _busy || !Ready);
        b.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsync));
        b.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(0, ActionText)));
        b.CloseComponent();
    }
}
