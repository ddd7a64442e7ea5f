namespace Lanverex.Contracts;

/// <summary>Módulo de entrenamiento — misma interfaz en integrado y cliente/servidor.</summary>
public interface ITrainingClient
{
    /// <summary>
    /// Start and read return TrainingStatusDto. Ending takes a request and returns its own result
    /// type.
    /// </summary>
    Task<TrainingStatusDto> GetTrainingAsync(CancellationToken ct = default);
    Task<TrainingStatusDto> StartTrainingAsync(CancellationToken ct = default);
    Task<TrainingEndResultDto> EndTrainingAsync(EndTrainingRequest request, CancellationToken ct = default);
}
