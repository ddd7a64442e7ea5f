using Lanverex.Domain.Common;

namespace Lanverex.Domain.Restaurant;

/// <summary>
/// The waiter that serves a table: the person behind each bill. A waiter is identified on the
/// terminal with a short code and an optional PIN.
/// </summary>
public class Waiter : Entity, IDeletable
{
    private Waiter() { Code = Name = string.Empty; }

    public Waiter(string code, string name)
    {
        // Set non-null before Update validates. A new waiter gets 1 tip point, is active and works
        // at every branch.
        Code = Name = string.Empty;
        Update(code, name, null, null, null, null, 1m, true);
    }

    /// <summary>Short code the cashier types on the terminal.</summary>
    public string Code { get; private set; }
    public string Name { get; private set; }

    /// <summary>Identification number — what DIAN calls the seller in POS electronic receipts.</summary>
    public string? DocumentNumber { get; private set; }

    public string? Phone { get; private set; }

    /// <summary>Comma-separated branch ids the waiter works at. <c>null</c> means every branch.</summary>
    public string? BranchIds { get; private set; }

    /// <summary>Linked account for the waiter app, when it exists.</summary>
    public Guid? UserId { get; private set; }

    /// <summary>Tip points (puntos de propina): how much of the table's operating tip this waiter
    /// takes when there is more than one serving it. Equal waiters weigh 1,0 each.</summary>
    public decimal TipPoints { get; private set; }

    public string? PinHash { get; private set; }
    public bool IsActive { get; private set; }

    public bool HasPin => PinHash is not null;

    /// <summary>Recorded when the waiter is deleted, so the system tells deletions from connection
    /// issues and keeps sales/tips pointing at them.</summary>
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    /// <summary>Branches the waiter works at; empty means every branch.</summary>
    public IReadOnlyList<Guid> AllowedBranches =>
        (BranchIds ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();

    /// <summary>
    /// A null list is checked first, so no parsing happens for an all-branches waiter.
    /// </summary>
    public bool WorksAt(Guid branchId) => BranchIds is null || AllowedBranches.Contains(branchId);

    public void Update(string code, string name, string? documentNumber, string? phone,
        IEnumerable<Guid>? branchIds, Guid? userId, decimal tipPoints, bool isActive)
    {
        // The code is trimmed and upper-cased before validation, so " ab-1 " is stored as "AB-1".
        // A null code becomes empty and fails the length check.
        var normalizedCode = (code ?? string.Empty).Trim().ToUpperInvariant();
        if (normalizedCode.Length is < 1 or > 10 || normalizedCode.Any(c => !char.IsLetterOrDigit(c) && c != '-'))
            throw new DomainException("waiter.code", "El código del mesero lleva de 1 a 10 letras, números o guiones.");
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("waiter.name", "Indique el nombre del mesero.");
        var normalizedDocument = string.IsNullOrWhiteSpace(documentNumber) ? null
            : new string([.. documentNumber.Where(char.IsLetterOrDigit)]);
        if (normalizedDocument is not null && normalizedDocument.Length > 20)
            throw new DomainException("waiter.document", "El documento admite máximo 20 caracteres.");

        var normalizedPhone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();
        if (normalizedPhone is not null && normalizedPhone.Length > 20)
            throw new DomainException("waiter.phone", "El teléfono admite máximo 20 caracteres.");

        // The range is checked before rounding, so 0.104 passes and is stored as 0.10.
        if (tipPoints is < 0.1m or > 10)
            throw new DomainException("waiter.tip_points", "Los puntos de propina van de 0,1 a 10.");

        Code = normalizedCode;
        Name = Names.Upper(name);
        // A document made only of punctuation, such as "---", strips to empty and is stored as
        // null.
        DocumentNumber = string.IsNullOrEmpty(normalizedDocument) ? null : normalizedDocument;
        Phone = normalizedPhone;
        // Empty ids and duplicates are dropped. An empty result stores null, which means every
        // branch.
        var validBranches = branchIds?.Where(id => id != Guid.Empty).Distinct().ToList();
        BranchIds = validBranches is { Count: > 0 } ? string.Join(',', validBranches) : null;
        UserId = userId;
        TipPoints = Math.Round(tipPoints, 2);
        IsActive = isActive;
    }

    public void SetBranches(IEnumerable<Guid>? branchIds)
    {
        var valid = branchIds?.Where(id => id != Guid.Empty).Distinct().ToList();
        BranchIds = valid is { Count: > 0 } ? string.Join(',', valid) : null;
    }

    /// <summary>
    /// A whitespace hash counts as no PIN, so HasPin turns false.
    /// </summary>
    public void SetPinHash(string? hash) => PinHash = string.IsNullOrWhiteSpace(hash) ? null : hash;

    public static void ValidatePin(string pin)
    {
        // Only ASCII digits 0–9 are allowed; digits from other scripts are rejected.
        if (pin.Length is < 4 or > 6 || pin.Any(c => !char.IsAsciiDigit(c)))
            throw new DomainException("waiter.pin", "El PIN del mesero lleva de 4 a 6 números.");
    }

    /// <summary>Puts the waiter away and unlinks the account, keeping the deletion in record.</summary>
    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        IsActive = false;
        UserId = null;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    public void Restore()
    {
        // Only the deletion record is cleared. IsActive and UserId stay as MarkDeleted left them,
        // so the waiter remains inactive and unlinked until updated.
        DeletedUtc = null;
        DeletedById = null;
    }
}
