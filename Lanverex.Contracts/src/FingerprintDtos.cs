namespace Lanverex.Contracts;

/// <summary>
/// WaitingReader is 0, so a default step means waiting for the reader.
/// </summary>
public enum FingerCaptureStep
{
    WaitingReader = 0,
    PlaceFinger = 1,
    LiftFinger = 2
}

/// <summary>Estado del lector de huella visto por esta máquina.</summary>
public enum FingerReaderState
{
    Unsupported = 0,

    Disconnected = 1,

    Ready = 2
}
