using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// El registro de una corrección a una compra.
///
/// La corrección cambia el documento — productos, cantidades, precios, tarifa
/// de IVA — y por eso no puede derivarse después de nada: aquí queda con su
/// motivo, quién la hizo y qué versión del documento produjo. La edición directa
/// de la compra en POSS no deja nada de esto; aquí cada corrección es auditable.
///
/// <see cref="Before"/> y <see cref="After"/> guardan la compra antes y después
/// para que la historia se cuente sin tener que reconstruirla de los movimientos.
/// </summary>
public class PurchaseCorrection : Entity, IImmutableDocument
{
    private PurchaseCorrection() { PurchaseNumber = Reason = Summary = Before = After = string.Empty; }

    /// <summary>
    /// Copies the purchase's Id and Number at this moment, so the record keeps them even if the
    /// purchase changes later.
    /// </summary>
    public PurchaseCorrection(PurchaseEntry purchase, int sequence, DateTime occurredUtc, string reason,
        string? summary, string? before, string? after, Guid userId, Guid? authorizedById)
    {
        // Only the reason is required and trimmed; Summary, Before and After are stored exactly as
        // passed and may be null.
        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("purchase.correct_reason", "Indique por qué se corrige la compra.");

        PurchaseEntryId = purchase.Id;
        PurchaseNumber = purchase.Number;
        // Taken as given; nothing here checks that it follows the previous correction without gaps
        // or repeats.
        Sequence = sequence;
        OccurredUtc = occurredUtc;
        Reason = reason.Trim();
        Summary = summary;
        Before = before;
        After = after;
        UserId = userId;
        // Null when correcting needed no separate authorization.
        AuthorizedById = authorizedById;
    }

    public Guid PurchaseEntryId { get; private set; }
    public string PurchaseNumber { get; private set; }

    /// <summary>Posición de la corrección dentro de la historia de la compra
    /// (1, 2, 3…). Se numera aparte del número de la compra para que aparezca en
    /// el orden en que se hicieron, aun si llegan desordenadas por su fecha.</summary>
    public int Sequence { get; private set; }

    public DateTime OccurredUtc { get; private set; }
    public string Reason { get; private set; }

    /// <summary>Un resumen legible de qué se cambió.</summary>
    public string? Summary { get; private set; }

    /// <summary>La compra tal como quedó antes de esta corrección.</summary>
    public string? Before { get; private set; }

    /// <summary>La compra tal como quedó después de esta corrección.</summary>
    public string? After { get; private set; }

    public Guid UserId { get; private set; }

    /// <summary>Quién autorizó, cuando corregir exigió la autorización de alguien
    /// que no es quien registra la compra.</summary>
    public Guid? AuthorizedById { get; private set; }
}
