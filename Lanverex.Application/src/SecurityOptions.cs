namespace Lanverex.Application;

public sealed class SecurityOptions
{
    /// <summary>
    /// The colon nests the Security section under Lanverex in configuration keys.
    /// </summary>
    public const string Section = "Lanverex:Security";

    public int MaxFailedAttempts { get; set; } = 5;
    public int LockoutMinutes { get; set; } = 5;
    public int MaxLockoutMinutes { get; set; } = 60;
    public int MaxLoginAttemptsPerMinute { get; set; } = 20;
    public int SessionHours { get; set; } = 12;
    public int SupervisorMaxFailures { get; set; } = 5;
    public int SupervisorWindowMinutes { get; set; } = 5;
    public int SupervisorMaxFailuresPerDay { get; set; } = 20;
}
