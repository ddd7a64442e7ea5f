/*
 * Renders an edit dialog for one control-number range and saves it through the injected client.
 * When a Range parameter is supplied, OnInitialized copies it into private fields; otherwise the
 * fields keep their defaults and the dialog creates a new range. Every input reads one of those
 * fields and writes it back through its ValueChanged callback. Preview and the busy and error
 * states are recomputed from the same fields on each render. SaveAsync builds a request from the
 * fields and closes the dialog with the client's result. An existing range can also be deleted
 * from the action bar.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.UI.Shared;
using Lanverex.Contracts;
using Lanverex.Domain;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Builds its markup by hand in BuildRenderTree rather than from Razor markup, so the render tree
/// and the field state live in this one class.
/// </summary>
public class ControlRangeDialog : ComponentBase
{
    /// <summary>
    /// The hosting dialog instance, cascaded in by the dialog provider; it is used to close the
    /// dialog with a result, to cancel it, or to report a delete.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// Null means create mode; when set, its values seed the form, its Id is sent on save, and the
    /// delete button is shown.
    /// </summary>
    [Parameter] public ControlNumberRangeDto? Range { get; set; }
    /// <summary>
    /// Options for the register select; it defaults to an empty array so the loop in
    /// BuildRenderTree never sees null.
    /// </summary>
    [Parameter] public IReadOnlyList<RegisterAdminDto> Registers { get; set; } = Array.Empty<RegisterAdminDto>();
    [Inject] private IFreeFormClient Client { get; set; } = null!;

    /// <summary>
    /// These defaults are what a new range starts with: prefix "00-", numbers 1 to 1000, no
    /// register, active.
    /// </summary>
    private string _prefix = "00-";
    private long _from = 1;
    private long _to = 1000;
    private string? _printer;
    private string? _printerRif;
    private string? _authorization;
    private DateTime? _authorizationDate;
    /// <summary>
    /// Null stands for the "all registers" option in the select and is sent as is in the request.
    /// </summary>
    private Guid? _register;
    private bool _active = true;
    /// <summary>
    /// Message shown by ErrorNotice; it is set by the missing-date check or by an ApiException, and
    /// cleared at the start of each save.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True while a save is awaiting the client; it disables the Guardar button to stop a second
    /// submit.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Builds a display string for the first and last control numbers: the prefix is trimmed and
    /// upper-cased, and each number is padded to eight digits. For example, prefix " 00-" with 1 to
    /// 1000 gives "00-00000001 a 00-00001000". When To is below From, it is empty instead of
    /// showing an inverted range.
    /// </summary>
    private string Preview => _to < _from ? "" : $"{(_prefix ?? "").Trim().ToUpperInvariant()}{_from:D8} a {(_prefix ?? "").Trim().ToUpperInvariant()}{_to:D8}";

    /// <summary>
    /// Runs once before the first render, so edits the user makes later are not overwritten by the
    /// parameter.
    /// </summary>
    protected override void OnInitialized()
    {
        // With no Range, the field defaults above stay in place.
        var r = Range; if (r is null) return;
        _printer = r.PrinterName; _printerRif = r.PrinterTaxId; _authorization = r.Authorization;
        // The stored date is turned into a DateTime at midnight because the date picker binds
        // DateTime?; SaveAsync turns it back with DateOnly.FromDateTime.
        _authorizationDate = r.AuthorizationDate.ToDateTime(TimeOnly.MinValue); _prefix = r.Prefix;
        _from = r.From; _to = r.To; _register = r.RegisterId; _active = r.IsActive;
    }

    /// <summary>
    /// Validates the date, sends the request, and closes the dialog with whatever the client
    /// returns; on failure it keeps the dialog open with the message.
    /// </summary>
    private async Task SaveAsync()
    {
        // Clears any earlier message so a successful retry does not leave stale text.
        _error = null;
        // The picker's Required flag does not stop the button click, so a missing date is caught
        // here before any request is sent.
        if (_authorizationDate is null) { _error = "Indique la fecha de la providencia."; return; }
        // Set before the await and reset in finally, so the button re-enables after both success
        // and ApiException.
        _busy = true;
        try
        {
            // Null text fields are sent as empty strings. The register stays nullable, and the
            // date is reduced to its day part.
            var req = new SaveControlNumberRangeRequest(_prefix ?? "", _from, _to, _printer ?? "", _printerRif ?? "", _authorization ?? "",
                DateOnly.FromDateTime(_authorizationDate.Value), _register, _active);
            // Range?.Id is null in create mode. The dialog closes only after the call returns; if
            // it throws ApiException, the line is skipped and the message is shown instead.
            MudDialog.Close(DialogResult.Ok(await Client.SaveControlRangeAsync(Range?.Id, req)));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Sequence numbers are fixed literals per source position, which Blazor's diffing uses to
    /// match frames between renders; keep them unique and unchanged when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The dialog receives two fragments: DialogContent for the form and DialogActions for the
        // buttons.
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            // Rendered with no parameters, ahead of the form inside the dialog content.
            content.OpenComponent<DirtyGuard>(2);
            content.CloseComponent();

            // Each MudItem below sets column widths out of 12 for the xs and sm breakpoints; for
            // example, sm 8 plus sm 4 fills one row on wider screens.
            content.OpenComponent<MudGrid>(4);
            content.AddComponentParameter(5, "Spacing", 2);
            content.AddAttribute(6, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(7);
                grid.AddComponentParameter(8, "xs", 12);
                grid.AddComponentParameter(9, "sm", 8);
                grid.AddAttribute(10, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(11);
                    item.AddComponentParameter(12, "Variant", Variant.Outlined);
                    item.AddComponentParameter(13, "Margin", Margin.Dense);
                    item.AddComponentParameter(14, "Label", "Imprenta autorizada");
                    item.AddComponentParameter(15, "Required", true);
                    item.AddComponentParameter(16, "RequiredError", "Obligatorio");
                    item.AddComponentParameter(17, "AutoFocus", true);
                    item.AddComponentParameter(18, "MaxLength", 150);
                    item.AddComponentParameter(19, "Value", _printer);
                    item.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _printer = v));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(22);
                grid.AddComponentParameter(23, "xs", 12);
                grid.AddComponentParameter(24, "sm", 4);
                grid.AddAttribute(25, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(26);
                    item.AddComponentParameter(27, "Variant", Variant.Outlined);
                    item.AddComponentParameter(28, "Margin", Margin.Dense);
                    item.AddComponentParameter(29, "Label", "RIF de la imprenta");
                    item.AddComponentParameter(30, "MaxLength", 20);
                    item.AddComponentParameter(31, "Class", "nx-upper");
                    item.AddComponentParameter(32, "Value", _printerRif);
                    item.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _printerRif = v));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(35);
                grid.AddComponentParameter(36, "xs", 12);
                grid.AddComponentParameter(37, "sm", 6);
                grid.AddAttribute(38, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(39);
                    item.AddComponentParameter(40, "Variant", Variant.Outlined);
                    item.AddComponentParameter(41, "Margin", Margin.Dense);
                    item.AddComponentParameter(42, "Label", "Providencia");
                    item.AddComponentParameter(43, "Required", true);
                    item.AddComponentParameter(44, "RequiredError", "Obligatorio");
                    item.AddComponentParameter(45, "MaxLength", 60);
                    item.AddComponentParameter(46, "Value", _authorization);
                    item.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _authorization = v));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(49);
                grid.AddComponentParameter(50, "xs", 12);
                grid.AddComponentParameter(51, "sm", 6);
                grid.AddAttribute(52, "ChildContent", (RenderFragment)(item =>
                {
                    // Binds through Date/DateChanged rather than Value, writing into the nullable
                    // field that SaveAsync checks.
                    item.OpenComponent<MudDatePicker>(53);
                    item.AddComponentParameter(54, "Variant", Variant.Outlined);
                    item.AddComponentParameter(55, "Margin", Margin.Dense);
                    item.AddComponentParameter(56, "Label", "Fecha de la providencia");
                    item.AddComponentParameter(57, "DateFormat", "dd/MM/yyyy");
                    item.AddComponentParameter(58, "Required", true);
                    item.AddComponentParameter(59, "Date", _authorizationDate);
                    item.AddComponentParameter(60, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _authorizationDate = v));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                // The prefix field sits inside a tooltip; RootClass d-block lets the wrapper span
                // the full column so the field keeps its width.
                grid.OpenComponent<MudItem>(62);
                grid.AddComponentParameter(63, "xs", 4);
                grid.AddComponentParameter(64, "sm", 3);
                grid.AddAttribute(65, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTooltip>(66);
                    item.AddComponentParameter(67, "Text", "Lo que va antes del consecutivo en el número de control, por ejemplo 00-.");
                    item.AddComponentParameter(68, "Arrow", true);
                    item.AddComponentParameter(69, "RootClass", "d-block");
                    item.AddAttribute(70, "ChildContent", (RenderFragment)(tip =>
                    {
                        tip.OpenComponent<MudTextField<string>>(71);
                        tip.AddComponentParameter(72, "Variant", Variant.Outlined);
                        tip.AddComponentParameter(73, "Margin", Margin.Dense);
                        tip.AddComponentParameter(74, "Label", "Prefijo");
                        tip.AddComponentParameter(75, "MaxLength", 10);
                        tip.AddComponentParameter(76, "Class", "nx-upper");
                        tip.AddComponentParameter(77, "Value", _prefix);
                        tip.AddComponentParameter(78, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _prefix = v));
                        tip.CloseComponent();
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(80);
                grid.AddComponentParameter(81, "xs", 4);
                grid.AddComponentParameter(82, "sm", 3);
                grid.AddAttribute(83, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudNumericField<long>>(84);
                    item.AddComponentParameter(85, "Variant", Variant.Outlined);
                    item.AddComponentParameter(86, "Margin", Margin.Dense);
                    item.AddComponentParameter(87, "Label", "Desde");
                    item.AddComponentParameter(88, "Min", 1L);
                    item.AddComponentParameter(89, "HideSpinButtons", true);
                    item.AddComponentParameter(90, "Required", true);
                    // Lifted comparison: with no Range, both sides are null and the result is
                    // false, so the field stays editable. When editing, it locks once Next has
                    // moved past From; for example, From 1 and Next 51 locks it, while Next equal
                    // to From leaves it open. Hasta is never locked.
                    item.AddComponentParameter(91, "Disabled", Range?.Next > Range?.From);
                    item.AddComponentParameter(92, "Value", _from);
                    item.AddComponentParameter(93, "ValueChanged", EventCallback.Factory.Create<long>(this, v => _from = v));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(95);
                grid.AddComponentParameter(96, "xs", 4);
                grid.AddComponentParameter(97, "sm", 3);
                grid.AddAttribute(98, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudNumericField<long>>(99);
                    item.AddComponentParameter(100, "Variant", Variant.Outlined);
                    item.AddComponentParameter(101, "Margin", Margin.Dense);
                    item.AddComponentParameter(102, "Label", "Hasta");
                    item.AddComponentParameter(103, "Min", 1L);
                    item.AddComponentParameter(104, "HideSpinButtons", true);
                    item.AddComponentParameter(105, "Required", true);
                    item.AddComponentParameter(106, "Value", _to);
                    item.AddComponentParameter(107, "ValueChanged", EventCallback.Factory.Create<long>(this, v => _to = v));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(109);
                grid.AddComponentParameter(110, "xs", 12);
                grid.AddComponentParameter(111, "sm", 3);
                grid.AddComponentParameter(112, "Class", "d-flex align-center");
                grid.AddAttribute(113, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudText>(114);
                    item.AddComponentParameter(115, "Typo", Typo.body2);
                    item.AddComponentParameter(116, "Class", "nx-text-muted");
                    // Preview is read on every render, so it follows the prefix and number fields
                    // as their callbacks update them.
                    item.AddAttribute(117, "ChildContent", (RenderFragment)(text => text.AddContent(118, Preview)));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(120);
                grid.AddComponentParameter(121, "xs", 12);
                grid.AddAttribute(122, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudSelect<Guid?>>(123);
                    item.AddComponentParameter(124, "Variant", Variant.Outlined);
                    item.AddComponentParameter(125, "Margin", Margin.Dense);
                    item.AddComponentParameter(126, "Label", "Caja que lo usa");
                    item.AddComponentParameter(127, "Value", _register);
                    item.AddComponentParameter(128, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, v => _register = v));
                    item.AddAttribute(129, "ChildContent", (RenderFragment)(select =>
                    {
                        // The first option carries a null value so the user can clear the register
                        // choice.
                        select.OpenComponent<MudSelectItem<Guid?>>(130);
                        select.AddComponentParameter(131, "Value", null);
                        select.AddAttribute(132, "ChildContent", (RenderFragment)(option => option.AddContent(133, "Todas las cajas con formas libres")));
                        select.CloseComponent();
                        // Every option reuses sequence 134 to 137; this is expected for loop
                        // output, where each iteration repeats the same source positions.
                        foreach (var r in Registers)
                        {
                            select.OpenComponent<MudSelectItem<Guid?>>(134);
                            select.AddComponentParameter(135, "Value", (Guid?)r.Id);
                            select.AddAttribute(136, "ChildContent", (RenderFragment)(option => option.AddContent(137, r.Name)));
                            select.CloseComponent();
                        }
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(139);
                grid.AddComponentParameter(140, "xs", 12);
                grid.AddAttribute(141, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudSwitch<bool>>(142);
                    item.AddComponentParameter(143, "Color", Color.Primary);
                    item.AddComponentParameter(144, "Label", "Activo");
                    item.AddComponentParameter(145, "Value", _active);
                    item.AddComponentParameter(146, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _active = v));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            content.CloseComponent();

            // Placed after the grid so the save or date error shows below the inputs.
            content.OpenComponent<ErrorNotice>(148);
            content.AddComponentParameter(149, "Message", _error);
            content.CloseComponent();
        }));
        builder.AddAttribute(150, "DialogActions", (RenderFragment)(actions =>
        {
            // Delete is offered only when editing an existing range.
            if (Range is not null)
            {
                actions.OpenComponent<DeleteDialogButton>(151);
                actions.AddComponentParameter(152, "Kind", MasterKind.ControlNumberRange);
                actions.AddComponentParameter(153, "Id", Range.Id);
                actions.AddComponentParameter(154, "Name", "el lote de " + Range.PrinterName);
                // A delete closes the dialog with Ok(true), while a save closes it with the
                // client's result, so callers get a different payload depending on which action
                // ended the dialog.
                actions.AddComponentParameter(155, "OnDeleted", EventCallback.Factory.Create(this, () => MudDialog.Close(DialogResult.Ok(true))));
                actions.CloseComponent();
            }

            actions.OpenComponent<MudButton>(156);
            // Cancel closes the dialog without a result value, leaving the fields unsaved.
            actions.AddComponentParameter(157, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(158, "ChildContent", (RenderFragment)(label => label.AddContent(159, "Cancelar")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(161);
            actions.AddComponentParameter(162, "Variant", Variant.Filled);
            actions.AddComponentParameter(163, "Color", Color.Primary);
            actions.AddComponentParameter(164, "Class", "nx-save-key");
            // Reflects _busy on each render, which blocks double submits while SaveAsync is
            // awaiting.
            actions.AddComponentParameter(165, "Disabled", _busy);
            actions.AddComponentParameter(166, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(167, "ChildContent", (RenderFragment)(label => label.AddContent(168, "Guardar")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
