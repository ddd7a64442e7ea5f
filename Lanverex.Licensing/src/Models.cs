/*
 * Records exchanged between the licensing client and server: demo registration, key activation,
 * and the server's reply carrying an optional token and message.
 */
namespace Lanverex.Licensing;

// ---- cliente -> servidor / servidor -> cliente ----

public sealed record DemoRegistration(Guid InstallationId, string Fingerprint,
    string MachineName, string AppVersion,
    string BusinessName, string Email, string Phone,
    DateTime? LocalDemoStartedUtc,
    string? DistributorCode = null);

public sealed record ActivationCall(string LicenseKey, Guid InstallationId,
    string Fingerprint, string MachineName, string AppVersion,
    bool ReuseInstallation = false);

public sealed record LicenseResponse(string? Token, string? Message);
