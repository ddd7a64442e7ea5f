namespace Lanverex.Contracts;

/// <summary>
/// Autenticación: login con PIN, logout, renovación de sesión y PIN
/// supervisor.
/// </summary>
public interface IAuthClient
{
    /// <summary>Lista de usuarios que aparecen en la pantalla de login, ordenados por nombre.</summary>
    Task<IReadOnlyList<LoginUserDto>> GetLoginUsersAsync(CancellationToken ct = default);

    /// <summary>Login por PIN.</summary>
    Task<SessionDto> LoginWithPinAsync(PinLoginRequest request, CancellationToken ct = default);

    /// <summary>Login por huella, ya identificado en el cliente.</summary>
    Task<SessionDto> LoginWithFingerprintAsync(FingerprintLoginRequest request, CancellationToken ct = default);

    /// <summary>Cierra la sesión.</summary>
    Task LogoutAsync(LogoutRequest request, CancellationToken ct = default);

    /// <summary>Renueva la sesión.</summary>
    Task<SessionDto> RefreshSessionAsync(RefreshSessionRequest request, CancellationToken ct = default);

    /// <summary>
    /// Abre una autorización de supervisor: el PIN es del supervisor, no del
    /// cajero con la sesión activa.
    /// </summary>
    Task<SupervisorAuthorizationDto> AuthorizeSupervisorAsync(SupervisorAuthorizationRequest request, CancellationToken ct = default);
}
