using Lanverex.Domain.Common;

namespace Lanverex.Domain.Fiscal;

/// <summary>
/// Un rango de numeración autorizado por una resolución DIAN: prefijo + número.
/// Cada rango numera su tipo de documento y vence: al agotarse hay que registrar
/// la nueva resolución.
/// </summary>
public class NumberingRange : Entity,IDeletable
{
    private NumberingRange() { Prefix = ResolutionNumber = string.Empty; }

    public NumberingRange(ElectronicDocumentKind kind, string prefix, long from, long to,
        string resolutionNumber, DateOnly resolutionDate, DateOnly validFrom, DateOnly validTo,
        string? technicalKey, Guid? registerId)
    {
        // Strings start empty before Update runs. NextNumber is still 0 at that point, which skips
        // the in-use check for a new range.
        Prefix = ResolutionNumber = string.Empty;
        Kind = kind;
        Update(prefix, from, to, resolutionNumber, resolutionDate, validFrom, validTo,
               technicalKey, registerId, true);
        // Set after Update so that the first Take returns FromNumber.
        NextNumber = from;
    }

    public ElectronicDocumentKind Kind { get; private set; }
    public string Prefix { get; private set; }
    public long FromNumber { get; private set; }
    public long ToNumber { get; private set; }
    public long NextNumber { get; private set; }
    public string ResolutionNumber { get; private set; }
    public DateOnly ResolutionDate { get; private set; }
    public DateOnly ValidFrom { get; private set; }
    public DateOnly ValidTo { get; private set; }
    public string? TechnicalKey { get; private set; }
    /// <summary>Caja a la que está amarrado para facturar. Null: la usa cualquier caja.</summary>
    public Guid? RegisterId { get; private set; }

    public bool IsActive { get; private set; }
    /// <summary>
    /// Sucursal del rango. Null en un rango amarrado a una caja: la caja manda.
    /// </summary>
    public Guid? BranchId { get; private set; }

    /// <summary>
    /// Reads the current RegisterId, so call it after Update has set the register.
    /// </summary>
    public void SetBranch(Guid? branchId)
        => BranchId = RegisterId is null ? branchId : null;

    /// <summary>
    /// Eliminación lógica: el rango sale de la lista, pero el registro y el quién-cuándo
    /// quedan guardados.
    /// </summary>
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }
    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        // Deleting also deactivates, so IsUsable turns false at once.
        IsActive = false;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    /// <summary>Cuántos números quedan.</summary>
    public long Remaining => Math.Max(0, ToNumber - NextNumber + 1);
    /// <summary>
    /// Both ends count: a range from 1 to 100 holds 100 numbers.
    /// </summary>
    public long Total => ToNumber - FromNumber + 1;

    /// <summary>
    /// ¿Puede emitir? Debe estar activo, con números y dentro de su vigencia.
    /// </summary>
    public bool IsUsable(DateOnly today) =>
        IsActive && Remaining > 0 && today >= ValidFrom && today <= ValidTo;

    public void ChangeKind(ElectronicDocumentKind kind) => Kind = kind;

    public void Update(string prefix, long from, long to, string resolutionNumber,
        DateOnly resolutionDate, DateOnly validFrom, DateOnly validTo,
        string? technicalKey, Guid? registerId, bool isActive)
    {
        // Once numbers are taken, from may not pass NextNumber and to must reach at least
        // NextNumber - 1. With 1-100 and next 41, the end can shrink to 40 at most. Numbers must
        // be positive, which lets NextNumber 0 mean that nothing has been numbered yet.
        if (from <= 0 || to < from)
            throw new DomainException("range.numbers", "El rango debe ir de un número positivo a otro mayor o igual.");
        if (validTo < validFrom)
            throw new DomainException("range.dates", "La fecha final de la vigencia no puede ser anterior a la inicial.");
        if (string.IsNullOrWhiteSpace(resolutionNumber))
            throw new DomainException("range.resolution", "Indique el número de la resolución DIAN.");

        // Null counts as no prefix, and the length limit applies after trimming.
        var normalizedPrefix = (prefix ?? string.Empty).Trim().ToUpperInvariant();
        if (normalizedPrefix.Length > 4)
            throw new DomainException("range.prefix", "El prefijo admite máximo 4 caracteres.");

        // Ajustar el rango no puede dejar por fuera los números ya usados.
        if (NextNumber > 0 && (from > NextNumber || to < NextNumber - 1))
            throw new DomainException("range.in_use", "No se puede mover el rango por fuera de los números ya usados.");

        // Every check runs before any assignment, so a refused update leaves the range unchanged.
        Prefix = normalizedPrefix;
        FromNumber = from;
        ToNumber = to;
        ResolutionNumber = resolutionNumber.Trim();
        ResolutionDate = resolutionDate;
        ValidFrom = validFrom;
        ValidTo = validTo;
        // A blank technical key is stored as null.
        TechnicalKey = string.IsNullOrWhiteSpace(technicalKey) ? null : technicalKey.Trim();
        RegisterId = registerId;
        IsActive = isActive;
    }

    public void AdvanceTo(long next)
    {
        // The counter only moves forward. ToNumber + 1 is allowed and leaves the range exhausted.
        if (next < NextNumber)
            throw new DomainException("range.next_back", $"El siguiente número no puede ser menor que {NextNumber}: esos ya se usaron.");
        if (next > ToNumber + 1)
            throw new DomainException("range.next_out", "El siguiente número queda por fuera del rango.");
        NextNumber = next;
    }

    /// <summary>Reserva y devuelve el siguiente número del rango.</summary>
    public long Take(DateOnly today)
    {
        if (!IsUsable(today))
        {
            // Exhaustion gets its own message; any other refusal reports the validity dates.
            var reason = Remaining == 0
                ? $"El rango {Prefix} {FromNumber}-{ToNumber} se agotó. Registre la nueva resolución en Facturación electrónica."
                : $"El rango {Prefix} {FromNumber}-{ToNumber} no está vigente ({ValidFrom:dd/MM/yyyy} a {ValidTo:dd/MM/yyyy}).";
            throw new DomainException("range.unusable", reason);
        }
        // Returns the current number and then advances it.
        return NextNumber++;
    }
}
