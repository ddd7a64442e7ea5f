/*
 * Gives UTC time from the injected TimeProvider and converts to and from named zones, using the
 * machine's zone for unknown ids.
 */
using Lanverex.Application.Abstractions;

namespace Lanverex.Infrastructure.Services;

public sealed class SystemClock(TimeProvider time) : IClock
{
    public DateTime UtcNow => time.GetUtcNow().UtcDateTime;

    private static TimeZoneInfo Zone(string timeZoneId) =>
        TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneId, out var tz) ? tz : TimeZoneInfo.Local;

    public DateTime ToLocal(DateTime utc, string timeZoneId) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Zone(timeZoneId));

    /// <summary>
    /// Unspecified kind makes the value read as wall time in the chosen zone.
    /// </summary>
    public DateTime LocalToUtc(DateTime local, string timeZoneId) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), Zone(timeZoneId));
}
