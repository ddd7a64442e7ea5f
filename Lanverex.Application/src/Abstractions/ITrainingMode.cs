/*
 * Contract to start training mode with a state and end it, getting a state back.
 */
using Lanverex.Contracts;

namespace Lanverex.Application.Abstractions;

public interface ITrainingMode
{
	bool IsActive { get; }
	TrainingState Current { get; }

	Task StartAsync( TrainingState state, CancellationToken ct = default );
	Task<TrainingState> EndAsync( CancellationToken ct = default );
}
