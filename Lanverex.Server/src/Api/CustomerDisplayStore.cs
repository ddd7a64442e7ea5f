using System.Collections.Concurrent;
using Lanverex.Contracts;

namespace Lanverex.Server.Api;

/// <summary>
/// What each register's customer display shows: the till puts its state, the display polls it.
/// Kept in memory, one state per register; a restart leaves the displays blank until the next sale.
/// </summary>
public sealed class CustomerDisplayStore
{
    private readonly ConcurrentDictionary<Guid, CustomerDisplayDto> states = new();

    public void Set(Guid registerId, CustomerDisplayDto state) => states[registerId] = state;

    public CustomerDisplayDto? Get(Guid registerId) => states.TryGetValue(registerId, out var state) ? state : null;
}
