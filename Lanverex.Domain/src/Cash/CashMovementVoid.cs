using Lanverex.Domain.Common;

namespace Lanverex.Domain.Cash;

/// <summary>The void of one cash movement, kept beside it rather than inside it.
/// Cancelling is a new entry; the movement itself is never changed.</summary>
public class CashMovementVoid : IImmutableDocument
{
    private CashMovementVoid()
    {
        Reason = UserName = string.Empty;
    }

    /// <summary>
    /// The movement is referred to by id only; this constructor neither loads nor changes it.
    /// </summary>
    public CashMovementVoid(Guid movementId, Guid sessionId, string reason,
                            Guid userId, string userName, Guid? authorizedById, DateTime nowUtc)
    {
        // A void without a reason is refused, and the reason is stored trimmed.
        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("cash.void_reason_required", "Indique por qué se anula.");

        CashMovementId = movementId;
        CashSessionId = sessionId;
        Reason = reason.Trim();
        UserId = userId;
        UserName = userName;
        AuthorizedById = authorizedById;
        VoidedUtc = nowUtc;
    }

    public Guid CashMovementId { get; private set; }

    /// <summary>The session of the voided movement.</summary>
    public Guid CashSessionId { get; private set; }

    public string Reason { get; private set; }

    /// <summary>Who voided it.</summary>
    public Guid UserId { get; private set; }
    public string UserName { get; private set; }

    /// <summary>Who authorised the void, if anyone.</summary>
    public Guid? AuthorizedById { get; private set; }

    public DateTime VoidedUtc { get; private set; }
}
