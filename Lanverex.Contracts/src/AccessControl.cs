/*
 * Positional records for server info, setup and login exchanges; being records, each compares by
 * value, and omitted trailing parameters take the shown defaults.
 */
namespace Lanverex.Contracts;

public sealed record ServerInfoDto(
    string Version,
    string DeploymentMode,
    IReadOnlyList<string> Modules,
    int MinClientApiVersion,
    int ApiVersion,
    string? License = null,
    string? BusinessName = null,
    string? ServerId = null,
    bool PublicDemo = false);

/// <summary>
/// Countries is null, not an empty list, when the caller omits it.
/// </summary>
public sealed record SetupStatusDto(
    bool IsConfigured,
    string? BusinessName,
    bool RequiresSetupCode = false,
    IReadOnlyList<CountryOptionDto>? Countries = null);

public sealed record SetupRequest(
    string BusinessName,
    string TaxId,
    string CountryCode,
    string TimeZoneId,
    string AdminName,
    string AdminPin,
    string? Email = null,
    string? Phone = null,
    string? SetupCode = null);

/// <summary>
/// LoginMethod falls back to Pin when not passed.
/// </summary>
public sealed record LoginUserDto(
    Guid Id,
    string DisplayName,
    string Role,
    UserLoginMethod LoginMethod = UserLoginMethod.Pin);

/// <summary>
/// Only Image and Terminal are required; OrderTaker is false unless set.
/// </summary>
public sealed record FingerprintLoginRequest(
    FingerImageDto Image,
    string Terminal,
    string? Platform = null,
    string? DeviceId = null,
    bool OrderTaker = false);
