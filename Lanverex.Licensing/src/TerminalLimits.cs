namespace Lanverex.Licensing;

/// <summary>
/// Commercial model: local Windows (native app), remote Android, web browser,
/// iOS/macOS in the future. The 1/0/2/0 values are suggestions until validating pricing;
/// sent in the payload (Seats) so that the per-platform flow is phased in without
/// re-emitting licenses (Rec. 4).
/// </summary>
public sealed record TerminalLimits(int Windows = 1, int Android = 0, int Web = 2, int Ios = 0)
{
    /// <summary>
    /// Matching ignores case. Any unlisted platform name gets the Web limit.
    /// </summary>
    public int For(string platform) => platform.ToLowerInvariant() switch
    {
        "windows" or "winui" => Windows,
        "android" => Android,
        "ios" or "maccatalyst" => Ios,
        _ => Web
    };
}
