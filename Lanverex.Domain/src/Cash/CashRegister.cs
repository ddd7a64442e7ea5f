/*
 * Models a register that belongs to one branch. The constructor goes through the same Update as
 * later edits, so every new register is validated and starts active. MarkDeleted soft-deletes it
 * by recording who and when and switching it inactive. Two settings steer sales from the register:
 * whether they go to the DIAN by default, and which fiscal channel prints its invoices. Update
 * checks code, name and branch before assigning anything, so a rejected edit leaves the register
 * as it was.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Cash;

/// <summary>
/// A physical register at a branch.
/// </summary>
public class CashRegister : Entity, IDeletable
{
    private CashRegister()
    {
        Code = Name = string.Empty;
    }

    public CashRegister(string code, string name, Guid branchId)
    {
        Code = Name = string.Empty;
        Update(code, name, branchId, true);
    }

    public string Code { get; private set; }
    public string Name { get; private set; }

    /// <summary>The branch this register belongs to.</summary>
    public Guid BranchId { get; private set; }
    public bool IsActive { get; private set; }

    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    /// <summary>
    /// Nothing is removed here: the register stays stored, inactive, with the deleting user and
    /// time kept.
    /// </summary>
    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        IsActive = false;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    /// <summary>Whether a sale rung up from this register goes to the DIAN by default.</summary>
    public bool SendToDianByDefault { get; private set; }

    public void SetSendToDianByDefault(bool value) => SendToDianByDefault = value;

    /// <summary>How invoices issued from this register are printed.</summary>
    public Fiscal.FiscalChannel FiscalChannel { get; private set; }

    public bool UsesFiscalPrinter => FiscalChannel == Fiscal.FiscalChannel.FiscalPrinter;
    public bool UsesDigitalPrinter => FiscalChannel == Fiscal.FiscalChannel.DigitalPrinter;

    public void SetFiscalChannel(Fiscal.FiscalChannel channel)
    {
        // Enum.IsDefined also refuses a number cast to FiscalChannel that matches no named member.
        if (!Enum.IsDefined(channel))
            throw new DomainException("register.fiscal_channel", "Canal fiscal desconocido.");

        FiscalChannel = channel;
    }

    public void Update(string code, string name, Guid branchId, bool isActive)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new DomainException("register.code_required", "La caja necesita un código.");

        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("register.name_required", "La caja necesita un nombre.");

        if (branchId == Guid.Empty)
            throw new DomainException("register.branch_required", "Seleccione la sucursal de la caja.");

        // The code is stored trimmed and uppercased, so " ab1 " becomes "AB1".
        Code = code.Trim().ToUpperInvariant();
        Name = Names.Upper(name);
        BranchId = branchId;
        IsActive = isActive;
    }
}
