namespace Lanverex.Application.Abstractions;

/// <summary>Access to users.</summary>
public interface IUserRepository
{
    /// <summary>
    /// Null when no user has this id.
    /// </summary>
    Task<Lanverex.Domain.Users.User?> GetAsync( Guid id, CancellationToken ct = default );

    /// <summary>The user a PIN lookup belongs to.</summary>
    Task<Lanverex.Domain.Users.User?> FindByPinLookupAsync( string pinLookup, CancellationToken ct = default );

    /// <summary>
    /// Whether a PIN lookup is already taken by another user.
    /// </summary>
    Task<bool> PinLookupInUseAsync( string pinLookup, Guid? exceptUserId, CancellationToken ct = default );
    /// <summary>
    /// Whether at least one user exists.
    /// </summary>
    Task<bool> AnyAsync( CancellationToken ct = default );
    /// <summary>
    /// With activeOnly false, inactive users are listed too.
    /// </summary>
    Task<IReadOnlyList<Lanverex.Domain.Users.User>> ListAsync( bool activeOnly, CancellationToken ct = default );
    void Add( Lanverex.Domain.Users.User user );
}
