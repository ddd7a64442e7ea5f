/*
 * Renders a MudBlazor form for a TaxProfileModel by building the render tree by hand, and each
 * field writes its change straight back into the bound Model. The layout depends on
 * CountryFormat.Current.Division2Catalog. When it is false, only a first-level division select and
 * a postal code field appear. Otherwise the form shows a department and municipality pair from
 * DaneCatalog, a postal code, regime and tax scheme selects, and a multi-select chip set of
 * responsibilities. Department and responsibility changes go through DepartmentChanged and
 * ResponsibilitiesChanged, which correct related values before the next render; PostalCodeField
 * and AddOption are shared by both layouts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Editor del perfil tributario de un tercero: ubicación, régimen, tributo y
/// responsabilidades.
/// </summary>
public class TaxProfileEditor : ComponentBase
{
    /// <summary>
    /// The exclusive responsibility code, and also the value the selection falls back to when it
    /// becomes empty.
    /// </summary>
    private const string NoResponsable = "R-99-PN";

    /// <summary>
    /// Edited in place: every ValueChanged callback below assigns into this instance, so the parent
    /// sees edits through its own reference, and this component exposes no change callback of its
    /// own.
    /// </summary>
    [Parameter, EditorRequired]
    public TaxProfileModel Model { get; set; } = new();

    /// <summary>Obliga a marcar la ubicación (departamento y municipio, o estado).</summary>
    [Parameter]
    public bool Required { get; set; }

    /// <summary>Al cambiar de departamento se libera el municipio de otro.</summary>
    private void DepartmentChanged(string? code)
    {
        // The department is stored first, so the municipality check below compares against the new
        // value.
        Model.DepartmentCode = code;
        // A city counts as belonging to a department when its code starts with the department
        // code, compared ordinally. Clearing the department, or choosing one that is not a prefix
        // of the current city, nulls the city; for example, department "05" keeps city "05001",
        // while switching to "08" clears it.
        if (Model.CityCode is not null
            && (code is null || !Model.CityCode.StartsWith(code, StringComparison.Ordinal)))
            Model.CityCode = null;
    }

    /// <summary>
    /// «R-99-PN No responsable» es excluyente: no puede convivir con
    /// ninguna otra responsabilidad del RUT. Se corrige aquí para que no
    /// llegue ni a validación ni al tercero.
    /// </summary>
    private void ResponsibilitiesChanged(IReadOnlyCollection<string>? values)
    {
        // A null selection from the chip set is treated as empty, and the copy lets the list be
        // replaced without touching the caller's collection.
        var list = (values ?? Array.Empty<string>()).ToList();
        // Mixing the exclusive code with others is resolved by comparing with the previous model.
        // If the model already held it, the user just added another code, so the exclusive code is
        // dropped: previous ["R-99-PN"], new ["R-99-PN","A"] gives ["A"]. If not, the user just
        // picked it, so it replaces the rest: previous ["A"], new ["A","R-99-PN"] gives
        // ["R-99-PN"].
        if (list.Count > 1 && list.Contains(NoResponsable))
            list = Model.Responsibilities.Contains(NoResponsable)
                ? list.Where(r => r != NoResponsable).ToList()
                : [NoResponsable];
        // An empty selection becomes the exclusive code alone, so this method never leaves
        // Responsibilities empty.
        Model.Responsibilities = list.Count == 0 ? [NoResponsable] : list;
    }

    /// <summary>
    /// The two layouts use separate sequence-number ranges, and each nested fragment numbers its
    /// own frames, so the differ compares frames consistently across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without the second-level catalog, only the first division and the postal code are
        // rendered, and the method returns before the full layout.
        if (!CountryFormat.Current.Division2Catalog)
        {
            builder.OpenComponent<MudGrid>(0);
            builder.AddComponentParameter(1, "Spacing", 2);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(3);
                grid.AddComponentParameter(4, "xs", 12);
                grid.AddComponentParameter(5, "sm", 6);
                grid.AddAttribute(6, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudSelect<string>>(7);
                    item.AddComponentParameter(8, "Variant", Variant.Outlined);
                    item.AddComponentParameter(9, "Margin", Margin.Dense);
                    item.AddComponentParameter(10, "Label", CountryFormat.Term("division_1", "Estado"));
                    item.AddComponentParameter(11, "Clearable", true);
                    item.AddComponentParameter(12, "Required", Required);
                    item.AddComponentParameter(13, "RequiredError", "Obligatorio");
                    item.AddComponentParameter(14, "AnchorOrigin", Origin.BottomCenter);
                    item.AddComponentParameter(15, "Value", Model.DepartmentCode);
                    // Here the value is assigned directly rather than through DepartmentChanged,
                    // so CityCode is left as it is.
                    item.AddComponentParameter(16, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => { Model.DepartmentCode = value; }));
                    item.AddAttribute(17, "ChildContent", (RenderFragment)(options =>
                    {
                        // A null Divisions1 renders a select with no options.
                        foreach (var d in CountryFormat.Current.Divisions1 ?? Array.Empty<CodeNameDto>())
                            AddOption(options, d.Code, d.Name);
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(23);
                grid.AddComponentParameter(24, "xs", 12);
                grid.AddComponentParameter(25, "sm", 6);
                // In this layout the postal code's minimum length is 4, against 6 in the catalog
                // layout.
                grid.AddAttribute(26, "ChildContent", PostalCodeField(4));
                grid.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudGrid>(33);
        builder.AddComponentParameter(34, "Spacing", 2);
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(36);
            grid.AddComponentParameter(37, "xs", 12);
            grid.AddComponentParameter(38, "sm", 6);
            grid.AddAttribute(39, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudSelect<string>>(40);
                item.AddComponentParameter(41, "Variant", Variant.Outlined);
                item.AddComponentParameter(42, "Margin", Margin.Dense);
                item.AddComponentParameter(43, "Value", Model.DepartmentCode);
                // Routed through DepartmentChanged so that a municipality outside the new
                // department is cleared in the same change.
                item.AddComponentParameter(44, "ValueChanged", EventCallback.Factory.Create<string>(this, DepartmentChanged));
                item.AddComponentParameter(45, "Label", "Departamento");
                item.AddComponentParameter(46, "Clearable", true);
                item.AddComponentParameter(47, "Required", Required);
                item.AddComponentParameter(48, "RequiredError", "Obligatorio");
                item.AddComponentParameter(49, "AnchorOrigin", Origin.BottomCenter);
                item.AddAttribute(50, "ChildContent", (RenderFragment)(options =>
                {
                    foreach (var dept in DaneCatalog.Departments)
                        AddOption(options, dept.Code, dept.Name);
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(56);
            grid.AddComponentParameter(57, "xs", 12);
            grid.AddComponentParameter(58, "sm", 6);
            grid.AddAttribute(59, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudSelect<string>>(60);
                item.AddComponentParameter(61, "Variant", Variant.Outlined);
                item.AddComponentParameter(62, "Margin", Margin.Dense);
                item.AddComponentParameter(63, "Label", "Municipio");
                // The municipality select stays disabled until a department is chosen; its options
                // are read from DaneCatalog.TownsOf for the current department on every render, so
                // they follow a department change.
                item.AddComponentParameter(64, "Disabled", Model.DepartmentCode is null);
                item.AddComponentParameter(65, "Clearable", true);
                item.AddComponentParameter(66, "Required", Required);
                item.AddComponentParameter(67, "RequiredError", "Obligatorio");
                item.AddComponentParameter(68, "AnchorOrigin", Origin.BottomCenter);
                item.AddComponentParameter(69, "Value", Model.CityCode);
                item.AddComponentParameter(70, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { Model.CityCode = value; }));
                item.AddAttribute(71, "ChildContent", (RenderFragment)(options =>
                {
                    foreach (var t in DaneCatalog.TownsOf(Model.DepartmentCode))
                        AddOption(options, t.Code, t.Name);
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(77);
            grid.AddComponentParameter(78, "xs", 12);
            grid.AddComponentParameter(79, "sm", 4);
            grid.AddAttribute(80, "ChildContent", PostalCodeField(6));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(88);
            grid.AddComponentParameter(89, "xs", 12);
            grid.AddComponentParameter(90, "sm", 4);
            grid.AddAttribute(91, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudSelect<string>>(92);
                item.AddComponentParameter(93, "Variant", Variant.Outlined);
                item.AddComponentParameter(94, "Margin", Margin.Dense);
                item.AddComponentParameter(95, "Label", "Régimen");
                item.AddComponentParameter(96, "Value", Model.Regime);
                item.AddComponentParameter(97, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { Model.Regime = value; }));
                item.AddAttribute(98, "ChildContent", (RenderFragment)(options =>
                {
                    foreach (var r in TaxCatalog.Regimes)
                        AddOption(options, r.Code, r.Name);
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(104);
            grid.AddComponentParameter(105, "xs", 12);
            grid.AddComponentParameter(106, "sm", 4);
            grid.AddAttribute(107, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudSelect<string>>(108);
                item.AddComponentParameter(109, "Variant", Variant.Outlined);
                item.AddComponentParameter(110, "Margin", Margin.Dense);
                item.AddComponentParameter(111, "Label", "Tributo");
                item.AddComponentParameter(112, "Value", Model.TaxScheme);
                item.AddComponentParameter(113, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { Model.TaxScheme = value; }));
                item.AddAttribute(114, "ChildContent", (RenderFragment)(options =>
                {
                    // Tax scheme options show the code next to the name, while the stored value is
                    // only the code.
                    foreach (var s in TaxCatalog.TaxSchemes)
                        AddOption(options, s.Code, $"{s.Code} · {s.Name}");
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();

            grid.OpenComponent<MudItem>(122);
            grid.AddComponentParameter(123, "xs", 12);
            grid.AddAttribute(124, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudText>(125);
                item.AddComponentParameter(126, "Typo", Typo.caption);
                item.AddComponentParameter(127, "Class", "nx-text-muted");
                item.AddAttribute(128, "ChildContent",
                    (RenderFragment)(text => text.AddContent(129, "Responsabilidades (RUT)")));
                item.CloseComponent();

                item.OpenComponent<MudChipSet<string>>(131);
                item.AddComponentParameter(132, "SelectionMode", SelectionMode.MultiSelection);
                // The chip set shows Model.Responsibilities, and changes pass through
                // ResponsibilitiesChanged. When that method replaces the selection, the next
                // render pushes the corrected list back into the chips, so a click that broke the
                // exclusivity rule is undone on screen.
                item.AddComponentParameter(133, "SelectedValues", Model.Responsibilities);
                item.AddComponentParameter(134, "SelectedValuesChanged",
                    EventCallback.Factory.Create<IReadOnlyCollection<string>>(this, ResponsibilitiesChanged));
                item.AddComponentParameter(135, "CheckMark", true);
                item.AddComponentParameter(136, "Color", Color.Primary);
                item.AddComponentParameter(137, "Variant", Variant.Outlined);
                item.AddAttribute(138, "ChildContent", (RenderFragment)(chips =>
                {
                    // One chip per catalog entry; the chip value is the code that ends up in
                    // Model.Responsibilities, and the text adds the name.
                    foreach (var r in TaxCatalog.Responsibilities)
                    {
                        chips.OpenComponent<MudChip<string>>(139);
                        chips.AddComponentParameter(140, "Value", r.Code);
                        chips.AddComponentParameter(141, "Text", $"{r.Code} {r.Name}");
                        chips.CloseComponent();
                    }
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns a fragment that captures the minimum length and reads Model.PostalCode when it
    /// renders, not when the fragment is created. Each layout calls it once, and its sequence
    /// numbers belong to the fragment's own builder.
    /// </summary>
    private RenderFragment PostalCodeField(int minLength) => field =>
    {
        field.OpenComponent<DigitsField>(0);
        field.AddComponentParameter(1, "Label", "Código postal");
        field.AddComponentParameter(2, "MaxLength", 10);
        field.AddComponentParameter(3, "MinLength", minLength);
        field.AddComponentParameter(4, "Value", Model.PostalCode);
        field.AddComponentParameter(5, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => { Model.PostalCode = value; }));
        field.CloseComponent();
    };

    /// <summary>
    /// Writes one select option whose stored value and displayed text are separate, so labels can
    /// differ from codes. Callers call it in loops with the same sequence numbers, one option per
    /// iteration, on the options builder passed in.
    /// </summary>
    private static void AddOption(RenderTreeBuilder builder, string? value, string? text)
    {
        builder.OpenComponent<MudSelectItem<string>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    }
}
