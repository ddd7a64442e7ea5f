using Lanverex.Domain.Common;

namespace Lanverex.Domain.Accounting;

/// <summary>
/// Which side of a chart account raises it. Asset and expense accounts grow with a
/// <i>debit</i>; liability, equity and income accounts grow with a <i>credit</i>.
/// </summary>
public enum AccountNature
{
    /// <summary>Assets, costs and expenses — the balance is debits minus credits.</summary>
    Debit = 1,

    /// <summary>Liabilities, equity and income — the balance is credits minus debits.</summary>
    Credit = 2,
}

/// <summary>
/// An account in each company's own chart of accounts. Codes are digits only, up to 12 of
/// them; an account whose code has at least <see cref="PostingLevelLength"/> digits receives
/// journal lines, a shorter one is a heading.
/// </summary>
public class LedgerAccount : Entity
{
    /// <summary>Length of a posting-level account code.</summary>
    public const int PostingLevelLength = 6;

    /// <summary>
    /// The code is normalized before it is checked, so "5195.02.01" is accepted as "51950201". A
    /// null or empty code ends up empty and throws ledger.code.
    /// </summary>
    public LedgerAccount(string code, string name, AccountNature nature, bool isSystem = false)
    {
        Code = NormalizeCode(code);
        // Lengths 1 to 12 pass, and char.IsAsciiDigit rejects non-ASCII digits. ParentCode maps
        // lengths 2→1, 4→2 and 6→4 digits and drops two digits otherwise, so 51950201 has parent
        // 519502 and 519 has parent 5.
        if (Code.Length == 0 || Code.Length > 12 || !Code.All(char.IsAsciiDigit))
            throw new DomainException("ledger.code", "El código de la cuenta lleva solo números (hasta 12).");
        // Set before Rename because the compiler does not follow assignments into a called method.
        // Rename overwrites it or throws.
        Name = string.Empty;
        Rename(name);
        Nature = nature;
        IsSystem = isSystem;
        IsActive = true;
    }

    /// <summary>Account code — digits only, up to 12 of them.</summary>
    public string Code { get; private set; }

    /// <summary>Account name (stored uppercase).</summary>
    public string Name { get; private set; }

    /// <summary>Which side raises it.</summary>
    public AccountNature Nature { get; private set; }

    /// <summary>Row of the chart the install created rather than one the owner added.</summary>
    public bool IsSystem { get; private set; }

    /// <summary>Whether the account is active.</summary>
    public bool IsActive { get; private set; }

    /// <summary>Whether a journal line posted to this account must name its third party.</summary>
    public bool RequiresThirdParty { get; private set; }

    /// <summary>Whether the account receives journal lines: codes of at least <see cref="PostingLevelLength"/> digits.</summary>
    public bool AllowsPosting => Code.Length >= PostingLevelLength;

    /// <summary>Parent account by code prefix; null for a one-digit code.</summary>
    public string? ParentCode => Code.Length switch
    {
        <= 1 => null,
        2 => Code[..1],
        4 => Code[..2],
        PostingLevelLength => Code[..4],
        _ => Code[..^2],
    };

    /// <summary>Renames an account, keeping the uppercase domain invariant.</summary>
    public void Rename(string name)
    {
        // A blank or whitespace-only name throws, so the stored name is never blank.
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("ledger.name", "Indique el nombre de la cuenta.");
        Name = Names.Upper(name);
    }

    /// <summary>
    /// Renames the account, activates or deactivates it, and says whether its lines must name
    /// their third party (see <see cref="RequiresThirdParty"/>).
    /// </summary>
    public void Update(string name, bool isActive, bool requiresThirdParty)
    {
        // Rename runs first, so a blank name throws before IsActive or RequiresThirdParty change.
        Rename(name);
        IsActive = isActive;
        RequiresThirdParty = requiresThirdParty;
    }

    /// <summary>
    /// Strips whitespace and the dots people type between levels (`5195.02.01`); length and
    /// the digits-only rule are checked in the constructor.
    /// </summary>
    public static string NormalizeCode(string code)
        => new(
            (code ?? string.Empty)
                .Where(c => !char.IsWhiteSpace(c) && c != '.')
                .ToArray());

    /// <summary>
    /// Code and Name start empty rather than null.
    /// </summary>
    private LedgerAccount()
    {
        Code = Name = string.Empty;
    }
}
