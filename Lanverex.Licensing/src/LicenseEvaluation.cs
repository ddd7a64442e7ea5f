namespace Lanverex.Licensing;

/// <summary>Result of evaluating the license; ViewModels and the backbone interpret it.</summary>
public sealed record LicenseEvaluation(
    LicenseMode Mode,
    bool CanSell,
    DateTime? ExpiresUtc,
    int? DaysLeft,
    string Message);
