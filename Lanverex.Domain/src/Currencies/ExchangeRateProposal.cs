/*
 * Holds a provider's rate until a user resolves it by applying or ignoring it. Resolve records the
 * outcome once, and ResolvedUtc doubles as the pending flag.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Currencies;

/// <summary>
/// La tasa que dio un proveedor, esperando a que alguien la revise. Se aplica o se ignora
/// una sola vez.
/// </summary>
public class ExchangeRateProposal : Entity
{
    // Para Dapper

#pragma warning disable CS8618
    private ExchangeRateProposal() { }
#pragma warning restore CS8618

    public ExchangeRateProposal(Guid rateTypeId, DateTime effectiveUtc, decimal value,
        ExchangeRateSource source, string? note, DateTime receivedUtc)
    {
        if (value <= 0) throw new DomainException("rate.value", "La tasa debe ser mayor que cero.");

        RateTypeId = rateTypeId;
        EffectiveUtc = effectiveUtc;
        // Kept exactly as given, unlike ExchangeRate, which rounds to eight decimals. The note is
        // also stored without a length check.
        Value = value;
        Source = source;
        Note = note;
        ReceivedUtc = receivedUtc;
    }

    public Guid RateTypeId { get; private set; }
    public DateTime EffectiveUtc { get; private set; }
    public decimal Value { get; private set; }
    public ExchangeRateSource Source { get; private set; }
    public string? Note { get; private set; }
    public DateTime ReceivedUtc { get; private set; }

    public DateTime? ResolvedUtc { get; private set; }
    public Guid? ResolvedById { get; private set; }
    public bool Applied { get; private set; }

    /// <summary>
    /// Pending means there is no resolution time yet. Applied stays false while pending, so it only
    /// carries meaning after Resolve.
    /// </summary>
    public bool IsPending => ResolvedUtc is null;

    public void Resolve(bool applied, Guid userId, DateTime nowUtc)
    {
        // A second call throws, so an applied proposal can never later be switched to ignored, or
        // the reverse.
        if (!IsPending)
            throw new DomainException("rate.proposal_resolved", "Esta tasa ya se aplicó o se ignoró.");
        Applied = applied;
        ResolvedById = userId;
        ResolvedUtc = nowUtc;
    }
}
