namespace Lanverex.Contracts;

/// <summary>
/// The one business time zone the system reads. The host hands it the
/// time-zone id at startup; until then -- and when the id is blank or names a
/// zone the runtime does not know -- it is the server's own local zone.
///
/// A UTC <see cref="DateTime"/> is turned into business time with
/// <see cref="ToBusinessTime"/> before it is shown or compared with a date the
/// operator chose.
/// </summary>
public static class BusinessTime
{
    /// <summary>
    /// This starts as the server's zone so that conversions work before Use runs. Use only ever
    /// replaces it with a zone the runtime found.
    /// </summary>
    private static TimeZoneInfo _zone = TimeZoneInfo.Local;

    /// <summary>
    /// Adopt the configured timezone. A blank id keeps the zone already in use.
    /// An unknown id keeps it too rather than taking the host down over a typo.
    /// </summary>
    public static void Use(string? timeZoneId)
    {
        if (string.IsNullOrWhiteSpace(timeZoneId))
        {
            return;
        }

        try
        {
            // Trimming lets an id with stray spaces from configuration still match. When the
            // lookup fails, _zone is never assigned.
            _zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId.Trim());
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // A missing tzdata package or a typo in the id; the current zone stays.
        }
    }

    /// <summary>A timestamp not marked local is read as UTC and turned into business time; a local value is left as it is.</summary>
    public static DateTime ToBusinessTime(this DateTime value) => value.Kind == DateTimeKind.Local
        ? value
        : TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(value, DateTimeKind.Utc), _zone);
}
