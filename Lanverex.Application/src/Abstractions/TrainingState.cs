namespace Lanverex.Application.Abstractions;

/// <summary>
/// Modo capacitación (Admin): registros marcados <c>IsTraining</c> son
/// reales en todo el sistema pero no cuentan para contabilidad ni para la
/// secuencia del SRI. <see cref="CountsAtStart"/> es el instantáneo de los
/// registros reales al entrar (para verificar que salir restauró lo previo).
/// </summary>
public sealed record TrainingState(
    DateTime StartedUtc,
    Guid StartedById,
    string StartedBy,
    IReadOnlyDictionary<string, long> CountsAtStart);
