using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// The license, shown the moment it changes — after an activation or a refresh
/// — instead of the next time someone signs in and finds the wall without ever
/// having been told.
/// </summary>
public sealed class LicenseNotifier
{
    /// <summary>
    /// The status may be null, and handlers must accept that.
    /// </summary>
    public event Action<LicenseStatusDto?>? Changed;

    /// <summary>
    /// Handlers run synchronously inside this call. With no subscribers it does nothing.
    /// </summary>
    public void Notify(LicenseStatusDto? status) => Changed?.Invoke(status);
}
