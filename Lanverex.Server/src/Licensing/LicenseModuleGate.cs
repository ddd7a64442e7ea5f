using Lanverex.Application.Abstractions;
using Lanverex.Domain.Modules;

namespace Lanverex.Server.Licensing;

/// <summary>
/// Puerta de módulos respaldada por la licencia vigente. Los módulos activos se calculan en cada
/// consulta, así un cambio de licencia se ve sin reiniciar. Sin licencia o en demostración no se
/// informa un límite de sedes.
/// </summary>
public sealed class LicenseModuleGate(LicenseService licenses, ModuleSwitches switches) : IModuleGate
{
    /// <summary>
    /// The set is rebuilt on every read, and IsEnabled rebuilds it once per call.
    /// </summary>
    public IReadOnlyCollection<ModuleKind> Enabled =>
        LicenseService.ActiveModules(licenses.Payload, switches);

    public bool IsEnabled(ModuleKind module) => Enabled.Contains(module);

    public int? AllowedSites
    {
        get
        {
            var payload = licenses.Payload;
            if (payload is null || payload.IsDemo)
                return null;

            // A licence with zero or a negative site count still reports one site.
            return Math.Max(1, payload.Sites);
        }
    }
}
