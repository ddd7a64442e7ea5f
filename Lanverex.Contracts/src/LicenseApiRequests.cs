namespace Lanverex.Contracts;

/// <summary>Company manual activation request payload.</summary>
public sealed record ActivateLicenseRequest(string LicenseKey);

/// <summary>Payload for loading a signed token generated from a request code.</summary>
public sealed record LoadLicenseTokenRequest(string Token);

/// <summary>Offline activation request code returned to the administrator.</summary>
public sealed record LicenseRequestCodeDto(string Code);
