using Lanverex.Contracts;

namespace Lanverex.Application.Abstractions;

/// <summary>
/// Publishes what changed in the restaurant.
/// </summary>
public interface IRestaurantEvents
{
	/// <summary>
	/// Publishes a single RestaurantChange; send one per change.
	/// </summary>
	Task PublishAsync( RestaurantChange change, CancellationToken ct = default );
}
