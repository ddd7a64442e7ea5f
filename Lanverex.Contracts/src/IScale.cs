namespace Lanverex.Contracts;

/// <summary>La balanza conectada al equipo.</summary>
public interface IScale
{
    /// <summary>
    /// A plain property, so callers can test for a configured scale without awaiting anything.
    /// </summary>
    bool IsConfigured { get; }
    Task<ScaleReading> ReadAsync(CancellationToken ct = default);
    /// <summary>
    /// ProbeAsync returns a ScaleProbe, a different result from ReadAsync's ScaleReading.
    /// </summary>
    Task<ScaleProbe> ProbeAsync(CancellationToken ct = default);
}
