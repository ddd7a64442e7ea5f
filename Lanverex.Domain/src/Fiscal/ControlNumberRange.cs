using Lanverex.Domain.Common;

namespace Lanverex.Domain.Fiscal;

/// <summary>
/// Lote de formas libres impresas por una imprenta autorizada: el consecutivo corre del
/// primer al último número del lote, en orden e irrepetible. Puede amarrarse a una caja.
/// </summary>
public class ControlNumberRange : Entity, IDeletable
{
    private ControlNumberRange() { PrinterTaxId = PrinterName = Authorization = string.Empty; Prefix = string.Empty; }

    public ControlNumberRange(string prefix, long from, long to, string printerName, string printerTaxId,
        string authorization, DateOnly authorizationDate, Guid? registerId)
    {
        // Strings start empty before Update runs. NextNumber is still 0 then, so IsUsed is false
        // and any valid first range passes.
        PrinterTaxId = PrinterName = Authorization = string.Empty;
        Prefix = string.Empty;
        Update(prefix, from, to, printerName, printerTaxId, authorization, authorizationDate, registerId, true);
        // Set after Update so that the first Take hands out FromNumber.
        NextNumber = from;
    }

    /// <summary>Opcional: puede quedar en blanco.</summary>
    public string Prefix { get; private set; }
    public long FromNumber { get; private set; }
    public long ToNumber { get; private set; }
    public long NextNumber { get; private set; }
    public string PrinterName { get; private set; }
    public string PrinterTaxId { get; private set; }
    /// <summary>Número de la providencia con la que la DIAN autorizó a la imprenta.</summary>
    public string Authorization { get; private set; }
    public DateOnly AuthorizationDate { get; private set; }
    /// <summary>Null: el lote lo usa cualquier caja de la empresa.</summary>
    public Guid? RegisterId { get; private set; }
    public bool IsActive { get; private set; }
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    /// <summary>Ya se entregó al menos una forma del lote.</summary>
    public bool IsUsed => NextNumber > FromNumber;
    /// <summary>
    /// True once the last form is handed out, when NextNumber reaches ToNumber + 1.
    /// </summary>
    public bool IsExhausted => NextNumber > ToNumber;
    public long Remaining => Math.Max(0, ToNumber - NextNumber + 1);

    /// <summary>
    /// Reemplaza los datos del lote. Desde la primera forma entregada el inicio del rango
    /// queda fijo y el final no puede quedar antes de los números ya usados.
    /// </summary>
    public void Update(string prefix, long from, long to, string printerName, string printerTaxId,
        string authorization, DateOnly authorizationDate, Guid? registerId, bool isActive)
    {
        if (from <= 0 || to < from)
            throw new DomainException("free_form.range", "El rango debe empezar en 1 o más y terminar en un número igual o mayor.");
        // Compared against the stored values before they are replaced. With lot 1-500 and next
        // 121, the start stays 1 and the end may drop to 120 at the lowest.
        if (IsUsed && (from != FromNumber || to < NextNumber - 1))
            throw new DomainException("free_form.used",
                $"Ya se usaron números de este lote hasta el {NextNumber - 1}: no se puede cambiar su inicio ni terminarlo antes.");
        if (string.IsNullOrWhiteSpace(printerName))
            throw new DomainException("free_form.printer", "Indique la imprenta que imprimió las formas.");
        if (string.IsNullOrWhiteSpace(authorization))
            throw new DomainException("free_form.authorization", "Indique la providencia que autoriza a la imprenta.");

        // A null prefix counts as blank, and the limit applies after trimming and upper-casing.
        Prefix = (prefix ?? string.Empty).Trim().ToUpperInvariant();
        if (Prefix.Length > 10)
            throw new DomainException("free_form.prefix", "El prefijo admite hasta 10 caracteres.");

        if (!IsUsed)
            NextNumber = from;
        FromNumber = from;
        ToNumber = to;
        PrinterName = printerName.Trim();
        // The tax id may be empty; it is trimmed and upper-cased.
        PrinterTaxId = (printerTaxId ?? string.Empty).Trim().ToUpperInvariant();
        Authorization = authorization.Trim();
        AuthorizationDate = authorizationDate;
        RegisterId = registerId;
        IsActive = isActive;
    }

    /// <summary>Reserva y devuelve el número que corresponde al siguiente documento.</summary>
    public string Take()
    {
        // Inactive or deleted lots refuse numbers even while forms remain.
        if (!IsActive || DeletedUtc is not null || IsExhausted)
            throw new DomainException("free_form.exhausted", "Este lote de formas libres no tiene números disponibles.");

        var n = NextNumber;
        NextNumber++;
        // With prefix "A" and number 42 this gives "A00000042"; numbers wider than eight digits
        // print in full.
        return Format(n);
    }

    /// <summary>Prefijo + consecutivo a 8 dígitos.</summary>
    public string Format(long n) => $"{Prefix}{n:D8}";

    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        // Deleting also deactivates, so Take refuses the lot at once.
        DeletedUtc = nowUtc;
        DeletedById = userId;
        IsActive = false;
    }
}
