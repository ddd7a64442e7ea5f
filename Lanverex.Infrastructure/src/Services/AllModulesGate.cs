using Lanverex.Application.Abstractions;
using Lanverex.Domain.Modules;

namespace Lanverex.Infrastructure.Services;

/// <summary>
/// Gate de módulos con todos los módulos habilitados: es el punto único donde
/// se decide qué módulo está encendido.
/// </summary>
public sealed class AllModulesGate : IModuleGate
{
    public bool IsEnabled(ModuleKind module) => true;

    /// <summary>
    /// Enum.GetValues lists every member, so a new ModuleKind is enabled here with no other change.
    /// </summary>
    public IReadOnlyCollection<ModuleKind> Enabled { get; } = Enum.GetValues<ModuleKind>();
}
