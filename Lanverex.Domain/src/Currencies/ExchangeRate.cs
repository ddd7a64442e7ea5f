using Lanverex.Domain.Common;

namespace Lanverex.Domain.Currencies;

/// <summary>
/// Una tasa de cambio de un tipo, vigente desde una fecha. El valor se guarda con ocho decimales.
/// </summary>
public class ExchangeRate : Entity
{
    // Para Dapper

#pragma warning disable CS8618
    private ExchangeRate() { }
#pragma warning restore CS8618

    public ExchangeRate(Guid rateTypeId, DateTime effectiveUtc, decimal value,
        ExchangeRateSource source, Guid? userId, string? note)
    {
        // Zero or negative is rejected before rounding.
        if (value <= 0) throw new DomainException("rate.value", "La tasa debe ser mayor que cero.");

        RateTypeId = rateTypeId;
        EffectiveUtc = effectiveUtc;
        // Rounded to eight decimals, so 4123.456789012 is stored as 4123.45678901.
        Value = Math.Round(value, 8);
        Source = source;
        UserId = userId;
        // The note is optional and capped at 200 characters.
        Note = Fields.Optional(note, "la nota", 200);
    }

    public Guid RateTypeId { get; private set; }
    public DateTime EffectiveUtc { get; private set; }
    public decimal Value { get; private set; }
    public ExchangeRateSource Source { get; private set; }
    public Guid? UserId { get; private set; }

    /// <summary>Nota sobre de dónde se sacó el número.</summary>
    public string? Note { get; private set; }
}
