namespace Lanverex.Contracts;

/// <summary>Terminales POS — control central de lo que cada PC puede hacer de verdad. Leer
/// es cualquiera con acceso a la caja; decidir es sólo
/// <see cref="ClientPermissions.ManageRegisters"/>. Misma interfaz en modo local
/// y servidor (único cambio: la URL base), como el resto.</summary>
public interface ITerminalsClient
{
    /// <summary>
    /// Reading is open to anyone with access to the register.
    /// </summary>
    Task<TerminalsDto> GetTerminalsAsync(CancellationToken ct = default);
    /// <summary>
    /// Changes require ClientPermissions.ManageRegisters. Global settings return the whole
    /// TerminalsDto, while per-terminal actions return a single TerminalDto.
    /// </summary>
    Task<TerminalsDto> SetSessionTimeoutAsync(SessionTimeoutRequest request, CancellationToken ct = default);
    Task<TerminalsDto> SetFixedRegisterAsync(FixedRegisterRequest request, CancellationToken ct = default);
    Task<TerminalDto> ApproveTerminalAsync(Guid id, CancellationToken ct = default);
    Task<TerminalDto> RevokeTerminalAsync(Guid id, CancellationToken ct = default);
    Task<TerminalDto> SaveTerminalAsync(Guid id, SaveTerminalRequest request, CancellationToken ct = default);
}
