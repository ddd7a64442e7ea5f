namespace Lanverex.Domain.Common;

/// <summary>
/// Anula una venta o una compra: el documento no se borra sino que queda marcado, con quién lo
/// hizo, cuándo y por qué, y quién lo autorizó cuando hizo falta.
/// </summary>
public class DocumentVoid : Entity, IImmutableDocument
{
    private DocumentVoid()
    {
        Number = string.Empty;
        Reason = string.Empty;
    }

    public DocumentVoid(VoidableDocument kind, Guid documentId, string number, string reason,
        Guid userId, Guid? authorizedById, DateTime nowUtc)
    {
        // Only the reason is checked. Number, ids and time are stored as passed, and every setter
        // is private with no method changing them, so the record stays as created.
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new DomainException("void.reason_required", "Indique por qué se anula.");
        }

        Kind = kind;
        DocumentId = documentId;
        Number = number;
        Reason = reason.Trim();
        UserId = userId;
        AuthorizedById = authorizedById;
        // The time comes from the caller, not from the clock here.
        VoidedUtc = nowUtc;
    }

    public VoidableDocument Kind { get; private set; }
    public Guid DocumentId { get; private set; }
    public string Number { get; private set; }
    public string Reason { get; private set; }
    public Guid UserId { get; private set; }

    /// <summary>Quien autorizó la anulación, si fue alguien distinto de quien la hizo.</summary>
    public Guid? AuthorizedById { get; private set; }

    public DateTime VoidedUtc { get; private set; }
}
