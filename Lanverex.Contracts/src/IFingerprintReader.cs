namespace Lanverex.Contracts;

/// <summary>
/// Lector de huella local.
/// </summary>
public interface IFingerprintReader
{
    /// <summary>
    /// Says whether this machine can read fingerprints at all. GetStateAsync reports the reader's
    /// current state.
    /// </summary>
    bool IsSupported { get; }

    Task<FingerReaderState> GetStateAsync(CancellationToken ct = default);

    /// <summary>Captura una huella avisando cada paso por <paramref name="onStep"/>.</summary>
    Task<FingerImageDto> CaptureAsync(Action<FingerCaptureStep> onStep, CancellationToken ct);
}
