/*
 * Records that carry user accounts across the contract boundary: one read shape for a user and two
 * request shapes for creating and updating one, where both requests reuse the finger enrollment
 * record.
 */
using Lanverex.Contracts;
namespace Lanverex.Contracts;

/// <summary>
/// Only the fields from LoginMethod onward have defaults, so LoginMethod falls back to Pin and the
/// rest to null when omitted.
/// </summary>
public sealed record UserDto(
    Guid Id,
    string DisplayName,
    Guid RoleId,
    string Role,
    bool IsActive,
    bool IsLocked,
    DateTime? LastLoginUtc,
    UserLoginMethod LoginMethod = UserLoginMethod.Pin,
    IReadOnlyList<int>? Fingers = null,
    DateTime? BiometricConsentUtc = null,
    IReadOnlyList<Guid>? BranchIds = null);

/// <summary>
/// Ties one finger number to its list of image samples.
/// </summary>
public sealed record FingerEnrollmentDto(int Finger, IReadOnlyList<FingerImageDto> Samples);

/// <summary>
/// Pin is a required, non-nullable string even when another LoginMethod is chosen.
/// </summary>
public sealed record CreateUserRequest(
    string DisplayName,
    Guid RoleId,
    string Pin,
    UserLoginMethod LoginMethod = UserLoginMethod.Pin,
    IReadOnlyList<FingerEnrollmentDto>? Fingers = null,
    bool BiometricConsent = false,
    IReadOnlyList<Guid>? BranchIds = null);

/// <summary>
/// Unlike CreateUserRequest, Pin and LoginMethod are nullable here.
/// </summary>
public sealed record UpdateUserRequest(
    string DisplayName,
    Guid RoleId,
    bool IsActive,
    string? Pin,
    UserLoginMethod? LoginMethod = null,
    IReadOnlyList<FingerEnrollmentDto>? Fingers = null,
    IReadOnlyList<int>? RemoveFingers = null,
    bool BiometricConsent = false,
    IReadOnlyList<Guid>? BranchIds = null);
