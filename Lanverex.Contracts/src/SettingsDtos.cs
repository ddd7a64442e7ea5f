/*
 * Records for training-mode status, a request to end it with an optional PIN, and its result.
 */
namespace Lanverex.Contracts;

public sealed record TrainingStatusDto(bool Active, DateTime? StartedUtc, string? StartedBy);
public sealed record EndTrainingRequest(string? Pin);
public sealed record TrainingEndResultDto(DateTime StartedUtc, DateTime EndedUtc, IReadOnlyDictionary<string, long> Practiced);
