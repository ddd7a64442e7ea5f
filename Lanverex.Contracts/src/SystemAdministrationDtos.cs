/*
 * Immutable record payloads for administration settings (register mode, session timeouts, session
 * refresh), terminal saving, and sellers, each compared by value rather than by reference.
 */
namespace Lanverex.Contracts;

public sealed record FixedRegisterRequest(bool Enabled);

public sealed record SessionTimeoutRequest(int AppMinutes, int BrowserMinutes);

public sealed record RefreshSessionRequest(string Terminal, string Platform, string DeviceId);

/// <summary>
/// RegisterId and OrderTaker default to null, so callers may give only Name.
/// </summary>
public sealed record SaveTerminalRequest(
    string Name,
    Guid? RegisterId = null,
    bool? OrderTaker = null);

/// <summary>
/// Branches come both as Guid ids and as one combined string of names.
/// </summary>
public sealed record SellerDto(
    Guid Id,
    string Code,
    string Name,
    string DocumentNumber,
    IReadOnlyList<Guid> BranchIds,
    string BranchNames,
    bool IsActive);

public sealed record SaveSellerRequest(
    string Code,
    string Name,
    string DocumentNumber,
    IReadOnlyList<Guid> BranchIds,
    bool IsActive);

public sealed record SellerOptionDto(Guid Id, string Code, string Name);
