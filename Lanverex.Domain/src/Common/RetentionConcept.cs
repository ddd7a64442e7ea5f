namespace Lanverex.Domain.Common;

/// <summary>
/// Una retención que el negocio practica al pagar una compra: su clase, la tarifa sobre la base y
/// la base mínima desde la que aplica. Con municipio, es la de ese municipio (ICA).
/// </summary>
public class RetentionConcept : Entity
{
    private RetentionConcept()
    {
        Name = string.Empty;
    }

    public RetentionConcept(RetentionKind kind, string name, decimal ratePercent, decimal minBase)
    {
        Name = string.Empty;
        Update(kind, name, ratePercent, minBase, true);
    }

    public RetentionKind Kind { get; private set; }
    public string Name { get; private set; }
    public decimal RatePercent { get; private set; }
    public decimal MinBase { get; private set; }
    public bool IsActive { get; private set; }
    /// <summary>Código DANE del municipio de la retención; null = cualquiera.</summary>
    public string? TownCode { get; private set; }
    /// <summary>Código con que la retención se reporta; null = sin código.</summary>
    public string? Code { get; private set; }

    public void Update(RetentionKind kind, string name, decimal ratePercent, decimal minBase, bool isActive)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("retention.name_required", "La retención necesita un nombre.");
        if (ratePercent is <= 0 or > 100)
            throw new DomainException("retention.rate_range", "La tarifa de la retención debe estar entre 0 y 100 %.");
        if (minBase < 0)
            throw new DomainException("retention.min_base", "La base mínima no puede ser negativa.");

        Kind = kind;
        Name = name.Trim();
        RatePercent = ratePercent;
        MinBase = minBase;
        IsActive = isActive;
    }

    public void SetTown(string? townCode) => TownCode = string.IsNullOrWhiteSpace(townCode) ? null : townCode.Trim();

    public void SetCode(string? code) => Code = string.IsNullOrWhiteSpace(code) ? null : code.Trim();
}
