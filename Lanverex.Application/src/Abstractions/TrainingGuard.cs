namespace Lanverex.Application.Abstractions;

/// <summary>
/// Guardas de los flujos que solo deben actuar sobre registros reales:
/// la sincronización en bloque lee TODO lo no sincronizado, así que mientras
/// hay capacitación activa se niega (si no, empujaría al servidor los datos
/// de prueba).
/// </summary>
public static class TrainingGuard
{
    /// <summary>
    /// Extension on ITrainingMode; what completes the message sentence, so pass a verb phrase.
    /// Throws Conflict "training.active" only while active.
    /// </summary>
    public static void ThrowIfActive(this ITrainingMode training, string what)
    {
        if (training.IsActive)
        {
            throw AppException.Conflict(
                "training.active",
                $"En modo capacitación no se puede {what}. Termine la capacitación primero.");
        }
    }
}
