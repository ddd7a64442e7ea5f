/*
 * Builds the time-zone dropdown entries. A fixed table of IANA ids and display names is turned
 * once, lazily, into labels that carry each zone's UTC offset. With returns that cached list, or a
 * new array with an unlisted saved id put first so the current value stays selectable. Label looks
 * each id up in the system's time-zone data and falls back to the bare name when the lookup fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanverex.UI.Shared;

public static class TimeZones
{
    // Ids IANA (siempre "/" como separador) → display name.
    // Todos los offsets se miran vivos con TimeZoneInfo.FindSystemTimeZoneById,
    // así el dropdown muestra el UTC actual (con horario de verano donde aplique).
    private static readonly (string Id, string Name)[] Known =
    {
        ("America/Bogota",                 "Colombia · Bogotá"),
        ("America/Panama",                 "Panamá"),
        ("America/Lima",                   "Perú · Lima"),
        ("America/Guayaquil",              "Ecuador · Guayaquil"),
        ("America/Caracas",                "Venezuela · Caracas"),
        ("America/Mexico_City",            "México · Ciudad de México"),
        ("America/Cancun",                 "México · Cancún"),
        ("America/Tijuana",                "México · Tijuana"),
        ("America/Guatemala",              "Guatemala"),
        ("America/El_Salvador",            "El Salvador"),
        ("America/Tegucigalpa",            "Honduras"),
        ("America/Managua",                "Nicaragua"),
        ("America/Costa_Rica",             "Costa Rica"),
        ("America/Havana",                 "Cuba · La Habana"),
        ("America/Santo_Domingo",          "República Dominicana"),
        ("America/Puerto_Rico",            "Puerto Rico"),
        ("America/La_Paz",                 "Bolivia · La Paz"),
        ("America/Santiago",               "Chile · Santiago"),
        ("America/Asuncion",               "Paraguay · Asunción"),
        ("America/Argentina/Buenos_Aires", "Argentina · Buenos Aires"),
        ("America/Montevideo",             "Uruguay · Montevideo"),
        ("America/Sao_Paulo",              "Brasil · São Paulo"),
        ("America/New_York",               "Estados Unidos · Este (Nueva York, Miami)"),
        ("America/Chicago",                "Estados Unidos · Centro (Chicago)"),
        ("America/Denver",                 "Estados Unidos · Montaña (Denver)"),
        ("America/Los_Angeles",            "Estados Unidos · Pacífico (Los Ángeles)"),
        ("Europe/Madrid",                  "España · Madrid"),
    };

    /// <summary>
    /// Built on first access and then reused, so offsets are captured at that moment; a
    /// daylight-saving switch later in the process lifetime won't show in the labels.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<(string Id, string Label)>> All =
        new(() => Known.Select(z => (z.Id, Label(z.Id, z.Name))).ToList());

    public static IReadOnlyList<(string Id, string Label)> With(string? current)
    {
        // Blank, null or already-listed ids get the shared cached list back with no copy; the id
        // match is exact and case-sensitive.
        if (string.IsNullOrWhiteSpace(current) || All.Value.Any(z => z.Id == current))
            return All.Value;

        // Conservá un zoneId guardado que no esté en la lista (por si
        // alguien corrió SQL a mano o se importó) pegándolo al principio.
        var extra = (current, Label(current, current));
        // For example, a saved "Asia/Tokyo" becomes a first entry labelled "Asia/Tokyo
        // (UTC+09:00)", or just "Asia/Tokyo" if the system can't resolve it.
        return new[] { extra }.Concat(All.Value).ToArray();
    }

    private static string Label(string id, string name)
    {
        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById(id);
            var off = tz.GetUtcOffset(DateTime.UtcNow);
            // This is the Unicode minus sign, not a hyphen, so −5h renders as "UTC−05:00".
            var sign = off < TimeSpan.Zero ? "−" : "+";
            var abs = off.Duration();
            // Duration gives the absolute value, so the hh:mm format never prints its own sign,
            // e.g. "Colombia · Bogotá (UTC−05:00)".
            return $"{name} (UTC{sign}{abs:hh\\:mm})";
        }
        catch (TimeZoneNotFoundException)
        {
            // An id the host doesn't know keeps its name with no offset.
            return name;
        }
        catch (InvalidTimeZoneException)
        {
            return name;
        }
    }
}
