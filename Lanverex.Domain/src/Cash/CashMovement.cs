using Lanverex.Domain.Common;

namespace Lanverex.Domain.Cash;

/// <summary>
/// Money that moved inside a shift WITHOUT being a sale or a refund: change brought in,
/// cash taken out to pay a supplier, drawings, errors.
///
/// A movement is never edited; it is corrected by voiding it and recording it again.
/// </summary>
public class CashMovement : Entity, IImmutableDocument
{
    private CashMovement()
    {
        Reason = UserName = string.Empty;
    }

    public CashMovement(Guid sessionId, CashMovementType type, decimal amount, string reason,
                        Guid userId, string userName, DateTime nowUtc, bool automatic = false)
    {
        // Amount is always positive. The direction comes from Type, as Signed shows.
        if (amount <= 0)
            throw new DomainException("cash.movement_positive", "El valor debe ser mayor que cero.");

        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("cash.reason_required", "Indique el motivo.");

        CashSessionId = sessionId;
        Type = type;
        Amount = amount;
        Reason = reason.Trim();
        UserId = userId;
        UserName = userName;
        OccurredUtc = nowUtc;
        Automatic = automatic;
    }

    public Guid CashSessionId { get; private set; }
    public CashMovementType Type { get; private set; }

    /// <summary>Recorded by the system rather than entered by a cashier.</summary>
    public bool Automatic { get; private set; }
    public decimal Amount { get; private set; }
    public string Reason { get; private set; }

    /// <summary>Who recorded it.</summary>
    public Guid UserId { get; private set; }
    public string UserName { get; private set; }
    public DateTime OccurredUtc { get; private set; }

    /// <summary>The concept it was recorded under, when the cashier picked one
    /// (<see cref="CashConcept"/>).</summary>
    public Guid? ConceptId { get; private set; }

    /// <summary>The concept's name at recording time.</summary>
    public string? ConceptName { get; private set; }

    /// <summary>The concept's account at recording time.</summary>
    public string? Account { get; private set; }

    /// <summary>Document of the other party, letters and digits only.</summary>
    public string? ThirdPartyDocument { get; private set; }

    /// <summary>Name of the other party, uppercased.</summary>
    public string? ThirdPartyName { get; private set; }

    /// <summary>What it did to what the drawer ought to hold - positive in, negative out.</summary>
    public decimal Signed => Type == CashMovementType.In ? Amount : -Amount;

    /// <summary>Records the concept chosen, copying its name and account. The concept's
    /// flow must match the movement's type.</summary>
    public void SetConcept(CashConcept concept, string? thirdPartyDocument, string? thirdPartyName)
    {
        // A concept fits only movements whose type matches its flow.
        if (concept.Flow != Type)
            throw new DomainException("cash.concept_flow",
                Type == CashMovementType.In ? "Ese concepto es de salidas: elija uno de entrada." : "Ese concepto es de entradas: elija uno de salida.");

        // The name and account are copied, so later edits to the concept do not change this
        // movement.
        ConceptId = concept.Id;
        ConceptName = concept.Name;
        Account = concept.Account;

        // Letters and digits only, at most 20.
        var document = new string((thirdPartyDocument ?? "").Where(char.IsLetterOrDigit).ToArray());
        // For example, "12.345.678-9" keeps "123456789". Anything longer than 20 characters is cut
        // to the first 20, and an empty result is stored as null.
        ThirdPartyDocument = document.Length == 0 ? null : document[..Math.Min(document.Length, 20)];

        var name = string.IsNullOrWhiteSpace(thirdPartyName) ? null : Names.Upper(thirdPartyName);
        // The name is cut to 120 characters after uppercasing; a blank name is stored as null.
        ThirdPartyName = name is { Length: > 120 } ? name[..120] : name;
    }
}
