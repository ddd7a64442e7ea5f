/*
 * Immutable records for attendance punches requested by user and PIN or by fingerprint image, plus
 * the returned punch result.
 */
namespace Lanverex.Contracts;

public sealed record PunchRequest(
    Guid UserId,
    string Pin,
    string Terminal,
    string? DeviceId
);

public sealed record FingerprintPunchRequest(
    FingerImageDto Image,
    string Terminal,
    string? DeviceId
);

public sealed record PunchResultDto(
    string Name,
    bool IsIn,
    DateTime AtUtc,
    double HoursToday
);
