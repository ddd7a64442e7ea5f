namespace Lanverex.Application.Integrations;

/// <summary>
/// Counts the calls made through each integration, one count per integration per day.
/// </summary>

public interface IIntegrationUsageCounter
{
    /// <summary>
    /// Adds one call to the day's count.
    /// </summary>
    Task CountAsync ( Guid integrationId, DateOnly day, bool write, CancellationToken ct = default );
}
