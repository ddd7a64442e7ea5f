namespace Lanverex.Domain.Users;

/// <summary>How a user signs in.</summary>
public enum LoginMethod
{
    /// <summary>
    /// Pin is 0, so an unset sign-in method reads as Pin.
    /// </summary>
    Pin = 0,
    Fingerprint = 1,
    PinOrFingerprint = 2,
}
