/*
 * Provides a Blazor dialog, built by hand with RenderTreeBuilder, that creates or edits a modifier
 * group: its name, its kind (choose, add or remove), its minimum and maximum selections,
 * half-and-half pricing, sort order, active flag and a list of option rows. Each option row may be
 * linked to an inventory product with a quantity per dish. OnInitialized copies the Group
 * parameter into private fields, or seeds defaults when creating. The UI callbacks then change
 * those fields through KindChanged, SetMin, SetMax and SetHalves, which keep the limits
 * consistent. SaveAsync validates the rows, sends one request through IRestaurantClient, and
 * closes the dialog with the server's result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using System.Linq;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>
/// Create or edit a modifier group, its limits and its options.
/// </summary>
public class ModifierGroupDialog : ComponentBase
{
    /// <summary>
    /// Entries for the kind picker: each pairs a kind value with its Spanish label and inline SVG
    /// markup drawn as the segment's icon.
    /// </summary>
    private static readonly IReadOnlyList<Shared.NxSegmented<ModifierKindDto>.Option> Kinds =
    [
        new(ModifierKindDto.Choose, "Elegir",
            """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z"/><circle cx="12" cy="12" r="5"/>"""),
        new(ModifierKindDto.Add, "Adicionar",
            """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M12 7c-.55 0-1 .45-1 1v3H8c-.55 0-1 .45-1 1s.45 1 1 1h3v3c0 .55.45 1 1 1s1-.45 1-1v-3h3c.55 0 1-.45 1-1s-.45-1-1-1h-3V8c0-.55-.45-1-1-1zm0-5C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z"/>"""),
        new(ModifierKindDto.Remove, "Quitar",
            """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M7 12c0 .55.45 1 1 1h8c.55 0 1-.45 1-1s-.45-1-1-1H8c-.55 0-1 .45-1 1zm5-10C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z"/>""")];

    /// <summary>
    /// Pricing choices for half-and-half orders, shown only while halves are switched on; these
    /// entries carry no icon.
    /// </summary>
    private static readonly IReadOnlyList<Shared.NxSegmented<HalfPricingKind>.Option> HalfPricings =
    [
        new(HalfPricingKind.Highest, "La mitad más cara"),
        new(HalfPricingKind.Average, "Promedio de las dos"),
    ];

    /// <summary>
    /// Inline SVG markup passed as the Icon of each row's remove button.
    /// </summary>
    private const string RemoveOptionIcon =
        """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M18.3 5.71c-.39-.39-1.02-.39-1.41 0L12 10.59 7.11 5.7c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41L10.59 12 5.7 16.89c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0L12 13.41l4.89 4.89c.39.39 1.02.39 1.41 0 .39-.39.39-1.02 0-1.41L13.41 12l4.89-4.89c.38-.38.38-1.02 0-1.4z"/>""";

    /// <summary>
    /// Inline SVG markup passed as the StartIcon of the add-option button.
    /// </summary>
    private const string AddOptionIcon =
        """<path d="M0 0h24v24H0V0z" fill="none"/><path d="M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z"/>""";

    /// <summary>
    /// Supplied by the surrounding MudBlazor dialog host; SaveAsync and the action buttons
    /// dereference it with !, so closing throws if the component is rendered outside a dialog.
    /// </summary>
    [CascadingParameter] private MudBlazor.IMudDialogInstance? MudDialog { get; set; }
    /// <summary>
    /// Used only by SearchAsync to look up products for the option autocomplete.
    /// </summary>
    [Inject] private ICatalogClient Catalog { get; set; } = default!;
    /// <summary>
    /// Used only by SaveAsync to send the create or update request.
    /// </summary>
    [Inject] private IRestaurantClient Rest { get; set; } = default!;

    /// <summary>Null when creating; the existing group when editing.</summary>
    [Parameter] public ModifierGroupDto? Group { get; set; }

    /// <summary>The kind offered when creating a group.</summary>
    [Parameter] public ModifierKindDto NewKind { get; set; } = ModifierKindDto.Choose;

    /// <summary>
    /// _name stays null until the user types, and is sent as an empty string in that case. _error
    /// is cleared at the start of each save and is shown by the ErrorNotice at the bottom of the
    /// content.
    /// </summary>
    private string? _name, _error;
    /// <summary>
    /// Sort order of the group, edited by the numeric field in the footer and sent unchanged.
    /// </summary>
    private int _order;
    /// <summary>
    /// Selection limits; KindChanged, SetMin, SetMax and SetHalves each keep _min no greater than
    /// _max. For the Remove kind, _min is kept but SaveAsync sends 0.
    /// </summary>
    private int _min, _max;
    /// <summary>
    /// _halves can stay true after the kind leaves Choose; SaveAsync only sends it as allowed when
    /// the kind is Choose and _max is 1.
    /// </summary>
    private bool _active, _halves;
    // A new group sends the request's own default: the server refuses an unset pricing even with halves off.
    private HalfPricingKind _halfPricing = HalfPricingKind.Highest;
    /// <summary>
    /// Current kind; it decides which controls render (minimum stepper, price column, halves
    /// switch) and which rule text is shown.
    /// </summary>
    private ModifierKindDto _kind;
    /// <summary>
    /// Option rows in display order. Rows with a blank name stay visible but are dropped by
    /// SaveAsync.
    /// </summary>
    private List<Row> _options = [];

    /// <summary>
    /// Mutable editing state for one option; the render lambdas write straight into its properties.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// Null for rows added in this dialog, and the existing option's id for rows loaded from
        /// Group.
        /// </summary>
        public Guid? Id { get; set; }
        public string? Name { get; set; }
        public decimal Price { get; set; }
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Null means the option deducts nothing; Quantity is then ignored, and SaveAsync sends 0
        /// for it.
        /// </summary>
        public PosProductDto? Product { get; set; }
        public decimal Quantity { get; set; }
    }

    /// <summary>Plain Spanish rule shown under the picker.</summary>
    private string Rule => RuleText +
        (_kind != ModifierKindDto.Remove && _max > 1 ? " Se puede repetir una (2 de pollo)." : "");

    /// <summary>
    /// Picks a sentence from the kind and limits. Remove is checked first because its minimum is
    /// not used. Examples: min 0 max 1 gives the one-at-most text; min 2 max 2 gives "elige 2
    /// opciones"; min 1 max 3 gives "de 1 a 3". Rule then appends the repeat note whenever the kind
    /// is not Remove and max is above 1.
    /// </summary>
    private string RuleText
    {
        get
        {
            if (_kind == ModifierKindDto.Remove)
            {
                return _max == 1
                    ? "Puede quitar una cosa. Sale en la comanda como «SIN …»."
                    : $"Puede quitar hasta {_max} cosas. Salen en la comanda como «SIN …».";
            }
            // An optional group: with min 0 only the maximum matters.
            if (_min == 0) return _max == 1 ? "Opcional: una opción como máximo." : $"Opcional: hasta {_max} opciones.";
            // Equal limits mean an exact count; the half-and-half wording is used only when that
            // count is 1 and halves are on.
            if (_min == _max)
                return _min == 1
                    ? _halves ? "Obligatorio: elige una opción o mitad y mitad." : "Obligatorio: elige una opción."
                    : $"Obligatorio: elige {_min} opciones.";
            // Remaining case: a range with min at least 1 and max above min.
            return $"Obligatorio: elige de {_min} a {_max} opciones.";
        }
    }

    /// <summary>
    /// Re-fits the limits to the new kind. Example: Add 0/3 switched to Choose becomes 1/3, or 1/1
    /// if halves are on. Choose 1/1 switched to Add becomes 0/3. Switched to Remove with four rows,
    /// it becomes 0/4, or 0/1 with no rows. A max already above 1 is left as it is.
    /// </summary>
    private void KindChanged(ModifierKindDto kind)
    {
        _kind = kind;
        if (kind == ModifierKindDto.Choose)
        {
            // A Choose group always requires at least one pick.
            _min = Math.Max(1, _min);
            // Halves need exactly one slot.
            _max = _halves ? 1 : Math.Max(_max, _min);
        }
        else
        {
            // Add and Remove groups are always optional.
            _min = 0;
            // Switching to optional: offer something repeatable instead of a one-item cap.
            if (_max == 1) _max = kind == ModifierKindDto.Add ? 3 : Math.Max(1, _options.Count);
        }
    }

    /// <summary>Keep min ≤ max; typing a bigger minimum must not be reset to the limit.</summary>
    private void SetMin(int value)
    {
        // Example: at 1/2, typing 5 gives 5/5 and switches halves off, because halves need a max
        // of 1.
        _min = value;
        if (_max < _min) _max = _min;
        if (_max > 1) _halves = false;
    }

    private void SetMax(int value)
    {
        // Example: at 3/4, lowering max to 2 pulls min down too, giving 2/2. Any max above 1
        // switches halves off.
        _max = value;
        if (_min > _max) _min = _max;
        if (_max > 1) _halves = false;
    }

    private void SetHalves(bool value)
    {
        // Turning halves on forces 1/1. Turning them off leaves the limits as they are.
        _halves = value;
        if (value) _min = _max = 1;
    }

    protected override void OnInitialized()
    {
        // A new group starts with a maximum of 1, which KindChanged then adjusts for the kind.
        // Choice becomes 1/1, Add 0/3 and Remove 0/1. _active stays false, so a new
        // group is inactive until switched on.
        if (Group is null) { _max = 1; KindChanged(NewKind); return; }
        // Edit path: copies the group's fields so the dialog works on local state until Save.
        _name = Group.Name;
        _order = Group.SortOrder;
        _kind = Group.Kind;
        _min = Group.MinSelect;
        _max = Group.MaxSelect;
        _active = Group.IsActive;
        _halves = Group.AllowsHalves;
        _halfPricing = Group.HalfPricing;
        // Loaded product links become placeholder PosProductDto values, built from the option's
        // product id, name (defaulting to "Insumo") and unit, with fixed values for the other
        // fields. Because their SellBy is Unit, the weight hint on the quantity field stays hidden
        // until the product is picked again.
        _options = Group.Options.Select(o => new Row
        {
            Id = o.Id, Name = o.Name, Price = o.Price, IsActive = o.IsActive,
            Product = o.ProductId is { } id
                ? new PosProductDto(id, "", o.ProductName ?? "Insumo", 0, o.ProductUnit ?? "",
                        SellBy.Unit, 0, true, "")
                : null,
            Quantity = o.Quantity,
        }).ToList();
    }

    /// <summary>Inventory items behind options. Recipes and bundles are not charged from here.</summary>
    private async Task<IEnumerable<PosProductDto>> SearchAsync(string? text, CancellationToken ct)
    {
        // Blank text or text shorter than two characters returns an empty list without calling the
        // catalog.
        if (string.IsNullOrWhiteSpace(text) || text.Length < 2) return Array.Empty<PosProductDto>();
        // Asks the catalog for at most 20 matches, passing the autocomplete's cancellation token.
        var rows = await Catalog.SearchPosProductsAsync(text, take: 20, ct);
        // Keeps ingredients, plus standard products that track stock.
        return rows.Where(p => p.IsIngredient
            || (p.TrackStock && p.Kind == ProductType.Standard));
    }

    /// <summary>
    /// Called when the autocomplete value changes, including when it is cleared (product null).
    /// </summary>
    private void ProductChanged(Row row, PosProductDto? product)
    {
        row.Product = product;
        // The product's name fills the option name only when the option name is blank, so a typed
        // name is kept.
        if (product is not null && string.IsNullOrWhiteSpace(row.Name)) row.Name = product.Name;
        // Clearing the product resets the quantity to 0. Picking a unit-sold product with no
        // positive quantity sets it to 1. Products sold any other way keep 0, so the user must
        // enter an amount before saving.
        if (product is null) row.Quantity = 0;
        else if (row.Quantity <= 0 && product.SellBy == SellBy.Unit) row.Quantity = 1;
    }

    private async Task SaveAsync()
    {
        _error = null;
        // Only rows with a non-blank name are validated and sent.
        var rows = _options.Where(o => !string.IsNullOrWhiteSpace(o.Name)).ToList();

        // The first named row that has a product but a quantity of zero or less blocks the save.
        // The message names that product and the upper-cased option name, and no request is sent.
        var missing = rows.FirstOrDefault(o => o.Product is not null && o.Quantity <= 0);
        if (missing is not null)
        {
            _error = $"Indique cuánto {missing.Product!.Name} se usa por plato en la opción {missing.Name!.ToUpperInvariant()}.";
            return;
        }

        try
        {
            // Remove groups always send a minimum of 0. The second argument marks the group as
            // required exactly when that minimum is above 0. Remove options also send a price of
            // 0.
            var min = _kind == ModifierKindDto.Remove ? 0 : _min;
            var request = new SaveModifierGroupRequest(
                _name ?? "", min > 0, min, _max, _order, _active,
                rows.Select(o => new SaveModifierOptionInput(
                    o.Id, o.Name!, _kind == ModifierKindDto.Remove ? 0 : o.Price,
                    o.IsActive, o.Product?.Id, o.Product is null ? 0 : o.Quantity)).ToList(),
                Kind: _kind,
                AllowsHalves: _halves && _kind == ModifierKindDto.Choose && _max == 1,
                HalfPricing: _halfPricing);
            // A null Group id makes this a create call; otherwise it updates that group.
            var result = await Rest.SaveModifierGroupAsync(Group?.Id, request);
            // Closes with the server's result so the caller receives the saved group.
            MudDialog!.Close(DialogResult.Ok(result));
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Wraps everything in a MudDialog, with the content and the action buttons passed as two
    /// render fragments.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // When the kind is Remove, the minimum stepper, the price column and the halves section
        // are hidden, and labels change wording.
        var removing = _kind == ModifierKindDto.Remove;

        // Rendered with no parameters, ahead of the form fields.
        builder.OpenComponent<Shared.DirtyGuard>(0);
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(1);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Margin", Margin.Dense);
        builder.AddComponentParameter(4, "Label", "Nombre del grupo");
        builder.AddComponentParameter(5, "Required", true);
        builder.AddComponentParameter(6, "RequiredError", "Obligatorio");
        builder.AddComponentParameter(7, "AutoFocus", true);
        builder.AddComponentParameter(8, "MaxLength", 60);
        builder.AddComponentParameter(9, "Class", "nx-upper");
        builder.AddComponentParameter(10, "Placeholder", "TÉRMINO, ADICIONES, SIN…");
        builder.AddComponentParameter(11, "Value", _name);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _name = value));
        builder.CloseComponent();

        // Group kind.
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "nx-mod-kind");
        builder.AddMarkupContent(15, "<span class=\"nx-qty-label\">¿Qué se le pregunta al mesero?</span>");
        builder.OpenComponent<Shared.NxSegmented<ModifierKindDto>>(16);
        builder.AddComponentParameter(17, "Items", Kinds);
        builder.AddComponentParameter(18, "Value", _kind);
        builder.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<ModifierKindDto>(this, KindChanged));
        builder.AddComponentParameter(20, "Label", "Tipo de grupo");
        builder.CloseComponent();
        builder.CloseElement();

        // Limits.
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "nx-mod-limits");
        // There is no minimum stepper for Remove. For Choose its floor is 1, matching KindChanged.
        if (!removing)
        {
            builder.OpenComponent<QuantityStepper>(23);
            builder.AddComponentParameter(24, "Value", (decimal)_min);
            // The stepper works in decimal; the cast to int drops any fraction before SetMin runs.
            builder.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => SetMin((int)v)));
            builder.AddComponentParameter(26, "Label", "Mínimo");
            builder.AddComponentParameter(27, "Min", _kind == ModifierKindDto.Choose ? 1m : 0m);
            builder.CloseComponent();
        }
        // The maximum never goes below 1, so RuleText never shows a zero maximum.
        builder.OpenComponent<QuantityStepper>(28);
        builder.AddComponentParameter(29, "Value", (decimal)_max);
        builder.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => SetMax((int)v)));
        builder.AddComponentParameter(31, "Label", removing ? "Puede quitar hasta" : "Máximo");
        builder.AddComponentParameter(32, "Min", 1m);
        builder.CloseComponent();
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "nx-mod-rule");
        builder.AddContent(35, Rule);
        builder.CloseElement();
        builder.CloseElement();

        // Half and half.
        if (_kind == ModifierKindDto.Choose)
        {
            // The halves switch only renders for Choose groups. SetHalves handles the switch so
            // the limits snap to 1/1.
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "nx-mod-halves");
            builder.OpenComponent<MudSwitch<bool>>(38);
            builder.AddComponentParameter(39, "Value", _halves);
            builder.AddComponentParameter(40, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetHalves));
            builder.AddComponentParameter(41, "Color", Color.Primary);
            builder.AddComponentParameter(42, "Label", "Se puede pedir mitad y mitad (pizza)");
            builder.CloseComponent();
            // The pricing picker appears only while halves are on, but _halfPricing keeps its
            // value and is always sent.
            if (_halves)
            {
                builder.AddMarkupContent(43, "<span class=\"nx-qty-label\">¿Cómo se cobra?</span>");
                builder.OpenComponent<Shared.NxSegmented<HalfPricingKind>>(44);
                builder.AddComponentParameter(45, "Items", HalfPricings);
                builder.AddComponentParameter(46, "Label", "Cómo se cobra la mitad y mitad");
                builder.AddComponentParameter(47, "Value", _halfPricing);
                builder.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<HalfPricingKind>(this, value => _halfPricing = value));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        // Help text for the option rows, written as static markup.
        builder.AddMarkupContent(49, "<div class=\"nx-mod-head\"><span>Opciones</span>\r\n            <small>Si una opción gasta del inventario, elija el insumo, el producto (la bebida del combo) o la receta (el sabor de la pizza) y cuánto se usa por plato. Se descuenta al cobrar.</small></div>");

        // Options.
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "nx-mod-rows");
        builder.OpenElement(52, "div");
        // The header row gets the same no-price class as the data rows when removing, so the
        // columns line up.
        builder.AddAttribute(53, "class", "nx-mod-row labels " + (removing ? "no-price" : ""));
        builder.OpenElement(54, "span");
        builder.AddContent(55, removing ? "Lo que se quita" : "Opción");
        builder.CloseElement();
        if (!removing)
        {
            builder.AddMarkupContent(56, "<span>Valor adicional</span>");
        }
        builder.AddMarkupContent(57, "<span>Descuenta (insumo, producto o receta)</span>");
        builder.AddMarkupContent(58, "<span>Cantidad por plato</span><span></span>");
        builder.CloseElement();

        // Each row's callbacks capture that row's own Row object, so edits go straight to it.
        foreach (var option in _options)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "nx-mod-row " + (option.IsActive ? "" : "off") + " " + (removing ? "no-price" : ""));

            builder.OpenComponent<MudTextField<string>>(61);
            builder.AddComponentParameter(62, "Placeholder", removing ? "CEBOLLA, SALSAS…" : "Nombre de la opción");
            builder.AddComponentParameter(63, "Margin", Margin.Dense);
            builder.AddComponentParameter(64, "Variant", Variant.Outlined);
            builder.AddComponentParameter(65, "MaxLength", 80);
            builder.AddComponentParameter(66, "Class", "nx-upper");
            builder.AddComponentParameter(67, "Value", option.Name);
            builder.AddComponentParameter(68, "ValueChanged", EventCallback.Factory.Create<string>(this, value => option.Name = value));
            builder.CloseComponent();

            if (!removing)
            {
                builder.OpenComponent<MudNumericField<decimal>>(69);
                builder.AddComponentParameter(70, "Class", "nx-amount");
                builder.AddComponentParameter(71, "Format", "0.##");
                builder.AddComponentParameter(72, "Placeholder", "0");
                builder.AddComponentParameter(73, "Margin", Margin.Dense);
                builder.AddComponentParameter(74, "Variant", Variant.Outlined);
                builder.AddComponentParameter(75, "Min", 0m);
                builder.AddComponentParameter(76, "HideSpinButtons", true);
                builder.AddComponentParameter(77, "Adornment", Adornment.Start);
                builder.AddComponentParameter(78, "AdornmentText", "$");
                builder.AddComponentParameter(79, "Value", option.Price);
                builder.AddComponentParameter(80, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => option.Price = value));
                builder.CloseComponent();
            }

            // Clearing the text empties the value through ResetValueOnEmptyText, which reaches
            // ProductChanged with null.
            builder.OpenComponent<MudAutocomplete<PosProductDto>>(81);
            builder.AddComponentParameter(82, "Value", option.Product);
            builder.AddComponentParameter(83, "ValueChanged", EventCallback.Factory.Create<PosProductDto>(this, p => ProductChanged(option, p)));
            builder.AddComponentParameter(84, "SearchFunc", new Func<string, CancellationToken, Task<IEnumerable<PosProductDto>>>(SearchAsync));
            builder.AddComponentParameter(85, "ToStringFunc", new Func<PosProductDto, string>(p => p is null ? "" : p.Name));
            builder.AddComponentParameter(86, "Placeholder", "No descuenta");
            builder.AddComponentParameter(87, "Clearable", true);
            builder.AddComponentParameter(88, "DebounceInterval", 250);
            builder.AddComponentParameter(89, "Margin", Margin.Dense);
            builder.AddComponentParameter(90, "Variant", Variant.Outlined);
            builder.AddComponentParameter(91, "ResetValueOnEmptyText", true);
            builder.CloseComponent();

            // The quantity field exists only for linked rows; otherwise an empty span keeps that
            // grid column filled.
            if (option.Product is not null)
            {
                builder.OpenComponent<MudNumericField<decimal>>(92);
                builder.AddComponentParameter(93, "Margin", Margin.Dense);
                builder.AddComponentParameter(94, "Variant", Variant.Outlined);
                builder.AddComponentParameter(95, "Min", 0m);
                builder.AddComponentParameter(96, "HideSpinButtons", true);
                builder.AddComponentParameter(97, "Adornment", Adornment.End);
                builder.AddComponentParameter(98, "AdornmentText", option.Product.Unit);
                builder.AddComponentParameter(99, "Format", "0.###");
                // The decimal hint is shown only for products not sold by unit.
                builder.AddAttribute(100, "title", option.Product.SellBy == SellBy.Unit ? null : "Ej.: 0,15 = 150 g");
                builder.AddComponentParameter(101, "Value", option.Quantity);
                builder.AddComponentParameter(102, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => option.Quantity = value));
                builder.CloseComponent();
            }
            else
            {
                builder.AddMarkupContent(103, "<span></span>");
            }

            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "actions");
            // An inactive row shows an "Inactiva" button; clicking it sets the row back to active.
            if (!option.IsActive)
            {
                builder.OpenComponent<MudTooltip>(106);
                builder.AddComponentParameter(107, "Text", "No se ofrece al pedir. Toque para volver a ofrecerla.");
                builder.AddAttribute(108, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudButton>(0);
                    tip.AddComponentParameter(1, "Size", Size.Small);
                    tip.AddComponentParameter(2, "Variant", Variant.Text);
                    tip.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => option.IsActive = true));
                    tip.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Inactiva")));
                    tip.CloseComponent();
                }));
                builder.CloseComponent();
            }
            builder.OpenComponent<MudIconButton>(109);
            builder.AddComponentParameter(110, "Icon", RemoveOptionIcon);
            builder.AddComponentParameter(111, "Size", Size.Small);
            builder.AddAttribute(112, "aria-label", "Quitar opción");
            // Removing a row drops it from the list, so it is left out of the next save request.
            builder.AddComponentParameter(113, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _options.Remove(option)));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenComponent<MudButton>(114);
        builder.AddComponentParameter(115, "Size", Size.Small);
        builder.AddComponentParameter(116, "StartIcon", AddOptionIcon);
        builder.AddComponentParameter(117, "Class", "mt-1");
        // New rows start blank, active and unlinked; if still nameless at save time they are
        // skipped.
        builder.AddComponentParameter(118, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _options.Add(new Row())));
        builder.AddAttribute(119, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(0, "Agregar opción")));
        builder.CloseComponent();

        // Footer.
        builder.OpenElement(120, "div");
        // Footer holds the group's active switch and its sort order.
        builder.AddAttribute(121, "class", "nx-mod-foot");
        builder.OpenComponent<MudSwitch<bool>>(122);
        builder.AddComponentParameter(123, "Color", Color.Primary);
        builder.AddComponentParameter(124, "Label", "Grupo activo");
        builder.AddComponentParameter(125, "Value", _active);
        builder.AddComponentParameter(126, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _active = value));
        builder.CloseComponent();
        builder.OpenComponent<MudNumericField<int>>(127);
        builder.AddComponentParameter(128, "Variant", Variant.Outlined);
        builder.AddComponentParameter(129, "Label", "Orden en que se pregunta");
        builder.AddComponentParameter(130, "Margin", Margin.Dense);
        builder.AddComponentParameter(131, "Style", "max-width:200px");
        builder.AddComponentParameter(132, "Value", _order);
        builder.AddComponentParameter(133, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _order = value));
        builder.CloseComponent();
        builder.CloseElement();

        // Shows _error, set by the quantity check or by a failed API call.
        builder.OpenComponent<Shared.ErrorNotice>(134);
        builder.AddComponentParameter(135, "Message", _error);
        builder.CloseComponent();
    }

    /// <summary>
    /// The delete button appears only when editing. On deletion it closes with the string
    /// "eliminado" instead of a group, and Cancel closes without a result.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        if (Group is not null)
        {
            builder.OpenComponent<Shared.DeleteDialogButton>(0);
            builder.AddComponentParameter(1, "Kind", MasterKind.ModifierGroup);
            builder.AddComponentParameter(2, "Id", Group.Id);
            builder.AddComponentParameter(3, "Name", "el grupo " + Group.Name);
            builder.AddComponentParameter(4, "OnDeleted", EventCallback.Factory.Create(this, () => MudDialog!.Close(DialogResult.Ok("eliminado"))));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudButton>(5);
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog!.Cancel()));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancelar")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(8);
        builder.AddComponentParameter(9, "Variant", Variant.Filled);
        builder.AddComponentParameter(10, "Color", Color.Primary);
        builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Guardar")));
        builder.CloseComponent();
    }
}
