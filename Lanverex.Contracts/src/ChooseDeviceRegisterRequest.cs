namespace Lanverex.Contracts;

/// <summary>
/// Terminal attach decision without requiring a login preflight.
///
/// This is used when a browser needs to attach itself to a specific register
/// before any login/pin exchange happens. It must stay deterministic and fail
/// closed: a random register or a local-only register name is not enough.
///
/// - RegisterId: the preferred existing register to attach to
/// - NewRegisterName: friendly name to create a dedicated register when needed
/// - BranchId: branch owning the terminal
/// - AuthorizationId: optional dispositivoModuleAuthorization id already bound to this browser/client
/// </summary>
public sealed record ChooseDeviceRegisterRequest(
    Guid? RegisterId,
    string? NewRegisterName = null,
    Guid? BranchId = null,
    Guid? AuthorizationId = null
);
