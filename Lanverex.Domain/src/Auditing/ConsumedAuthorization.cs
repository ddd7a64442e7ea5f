namespace Lanverex.Domain.Auditing;

/// <summary>
/// Authorization codes already spent, kept so a printed code cannot be used twice. Only the
/// code's <i>id</i> is stored.
/// </summary>
public class ConsumedAuthorization
{
    public ConsumedAuthorization(Guid authorizationId, string action, DateTime consumedUtc)
    {
        AuthorizationId = authorizationId;
        Action = action;
        ConsumedUtc = consumedUtc;
    }

    public Guid AuthorizationId { get; private set; }
    public string Action { get; private set; }
    public DateTime ConsumedUtc { get; private set; }

    /// <summary>
    /// Action starts empty so the non-nullable string is never null when an instance is built
    /// without the public constructor.
    /// </summary>
    private ConsumedAuthorization()
    {
        Action = string.Empty;
    }
}
