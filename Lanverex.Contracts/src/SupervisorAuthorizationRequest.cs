/*
 * Holds a supervisor PIN, the permission sought and a reason, with an optional fingerprint.
 */
namespace Lanverex.Contracts;

public sealed record SupervisorAuthorizationRequest(
    string Pin,
    string Permission,
    string Reason,
    FingerImageDto? Fingerprint = null);
