namespace Lanverex.Contracts;

/// <summary>
/// Caja de esta máquina.
/// </summary>
public interface IDeviceRegisterClient
{
    /// <summary>Elige la caja de esta máquina.</summary>
    Task<RegisterDto> ChooseDeviceRegisterAsync(ChooseDeviceRegisterRequest request,
        CancellationToken ct = default);
}
