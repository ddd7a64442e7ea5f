/*
 * Contract to fetch a role by id or by name, list every role, and add one.
 */
using Lanverex.Domain.Users;

namespace Lanverex.Application.Abstractions;

/// <summary>Access to roles.</summary>
public interface IRoleRepository
{
    /// <summary>
    /// Both lookups may return null.
    /// </summary>
    Task<Role?> GetAsync( Guid id, CancellationToken ct = default );
    Task<Role?> GetByNameAsync( string name, CancellationToken ct = default );
    Task<IReadOnlyList<Role>> ListAsync( CancellationToken ct = default );
    void Add( Role role );
}
