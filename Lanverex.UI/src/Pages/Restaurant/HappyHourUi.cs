namespace Lanverex.UI.Pages.Restaurant;

/// <summary>Texto de presentación de las promociones: días de la semana.</summary>
internal static class HappyHourUi
{
    internal static readonly string[] DayNames = ["Lun", "Mar", "Mié", "Jue", "Vie", "Sáb", "Dom"];

    internal static string Days(int mask)
    {
        if (mask == 0x7F) return "Todos los días";
        if (mask == 0x1F) return "Lunes a viernes";
        // Bit i maps to DayNames[i], Monday first: 0x41 gives "Lun, Dom". Zero gives an empty
        // string.
        return string.Join(", ", DayNames.Where((_, i) => (mask & (1 << i)) != 0));
    }
}
