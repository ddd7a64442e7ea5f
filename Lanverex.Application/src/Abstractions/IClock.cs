namespace Lanverex.Application.Abstractions;

/// <summary>Time abstraction.</summary>
public interface IClock
{
    DateTime UtcNow { get; }

    /// <summary>Converts UTC to the business timezone (nullable = host's local timezone).</summary>
    DateTime ToLocal(DateTime utc, string? timeZoneId);

    /// <summary>
    /// Inverse of ToLocal, taking the same kind of timeZoneId.
    /// </summary>
    DateTime LocalToUtc(DateTime local, string? timeZoneId);
}
