/*
 * Presentation helpers for restaurant pages that map contract DTOs and enums to the Spanish labels
 * and control options shown in the UI. CategoryOutputs gives three output choices with inline SVG
 * path markup, and OutputOf picks one from a category's two flags. The others format quantities,
 * describe modifier-group rules, prefix removal options and name courses and item states.
 */
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>Textos y opciones de presentación del restaurante.</summary>
internal static class RestaurantUi
{
    /// <summary>Opciones de salida de una categoría: impresa, pantalla o ambas.</summary>
    internal static readonly IReadOnlyList<NxSegmented<CategoryOutput>.Option> CategoryOutputs =
    [
        new(CategoryOutput.Both, "Impresa y pantalla",
            "<path d=\"M3 7c0-.55.45-1 1-1h16c.55 0 1-.45 1-1s-.45-1-1-1H3c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h3c.55 0 1-.45 1-1s-.45-1-1-1H4c-.55 0-1-.45-1-1V7zm9 5h-2c-.55 0-1 .45-1 1v.78c-.61.55-1 1.33-1 2.22 0 .89.39 1.67 1 2.22V19c0 .55.45 1 1 1h2c.55 0 1-.45 1-1v-.78c.61-.55 1-1.34 1-2.22s-.39-1.67-1-2.22V13c0-.55-.45-1-1-1zm-1 5.5c-.83 0-1.5-.67-1.5-1.5s.67-1.5 1.5-1.5 1.5.67 1.5 1.5-.67 1.5-1.5 1.5zM22 8h-6c-.5 0-1 .5-1 1v10c0 .5.5 1 1 1h6c.5 0 1-.5 1-1V9c0-.5-.5-1-1-1zm-1 10h-4v-8h4v8z\"/>"),
        new(CategoryOutput.PrintOnly, "Solo impresa",
            "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v4c0 1.1.9 2 2 2h2v2c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2v-2h2c1.1 0 2-.9 2-2v-4c0-1.66-1.34-3-3-3zm-4 11H9c-.55 0-1-.45-1-1v-4h8v4c0 .55-.45 1-1 1zm4-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-2-9H7c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1h10c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1z\"/>"),
        new(CategoryOutput.ScreenOnly, "Solo pantalla",
            "<path d=\"M21 3H3c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h5v1c0 .55.45 1 1 1h6c.55 0 1-.45 1-1v-1h5c1.1 0 1.99-.9 1.99-2L23 5c0-1.1-.9-2-2-2zm-1 14H4c-.55 0-1-.45-1-1V6c0-.55.45-1 1-1h16c.55 0 1 .45 1 1v10c0 .55-.45 1-1 1z\"/>")];

    /// <summary>
    /// HiddenFromKitchen is checked first, so with both flags set the result is PrintOnly; with
    /// neither set it is Both.
    /// </summary>
    internal static CategoryOutput OutputOf(CategoryStationDto c) =>
        c.HiddenFromKitchen ? CategoryOutput.PrintOnly : c.NoPrint ? CategoryOutput.ScreenOnly : CategoryOutput.Both;

    /// <summary>
    /// Delegates to PosState.Qty so quantities use the same formatting as that method.
    /// </summary>
    internal static string Qty(decimal q) => PosState.Qty(q);

    /// <summary>Regla legible de un grupo de modificadores.</summary>
    internal static string Rule(ModifierGroupDto g)
    {
        // The checks run in order: Remove groups first regardless of MinSelect, then optional
        // groups (MinSelect 0), then halves, then fixed or ranged counts. For example, MinSelect 1
        // and MaxSelect 3 without halves gives "Elija 1 a 3".
        if (g.Kind == ModifierKindDto.Remove)
            return g.MaxSelect == 1 ? "Quitar · una" : $"Quitar · hasta {g.MaxSelect}";
        if (g.MinSelect == 0) return g.MaxSelect == 1 ? "Opcional · una" : $"Opcional · hasta {g.MaxSelect}";
        // AllowsHalves only affects required groups, because optional ones have already returned
        // above.
        if (g.AllowsHalves) return "Elija 1 o mitad y mitad";
        return g.MinSelect == g.MaxSelect ? $"Elija {g.MinSelect}" : $"Elija {g.MinSelect} a {g.MaxSelect}";
    }

    /// <summary>Texto de una opción: en «Quitar» con el prefijo SIN (SIN tomate); en otro, el nombre.</summary>
    internal static string OptionText(ModifierGroupDto g, ModifierOptionDto o) => g.Kind == ModifierKindDto.Remove
        && !o.Name.StartsWith("SIN ", StringComparison.Ordinal) ? "SIN " + o.Name : o.Name;

    /// <summary>
    /// Any CourseKind other than the three listed gets "Sin tiempo".
    /// </summary>
    internal static string CourseLabel(CourseKind c) => c switch
    {
        CourseKind.Starter => "Entrada",
        CourseKind.Main => "Fuerte",
        CourseKind.Dessert => "Postre",
        _ => "Sin tiempo",
    };

    /// <summary>
    /// Every ItemState not listed maps to "Anulado", so an added state would show that label unless
    /// it gets its own case.
    /// </summary>
    internal static string StatusLabel(ItemState s) => s switch
    {
        ItemState.Pending => "Por enviar",
        ItemState.Held => "En espera",
        ItemState.Sent => "En preparación",
        ItemState.Ready => "Listo",
        _ => "Anulado",
    };
}
