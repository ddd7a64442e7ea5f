using System;
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Fiscal;

/// <summary>
/// Comprobante de retención practicada sobre una compra, expedido por el agente retenedor.
/// </summary>
public class WithholdingVoucher : Entity
{
    private WithholdingVoucher() { Number = string.Empty; }

    /// <summary>
    /// Number is fixed at creation from the issue date and the sequence; UpdateAmount leaves it
    /// unchanged.
    /// </summary>
    public WithholdingVoucher(WithholdingVoucherKind kind, long sequence, DateOnly issuedOn,
        Guid purchaseEntryId, decimal amount, DateTime nowUtc, Guid userId)
    {
        Kind = kind;
        Sequence = sequence;
        IssuedOn = issuedOn;
        // Only the last eight digits of the sequence are shown: 42 and 100000042 both end in
        // 00000042.
        Number = Format(issuedOn, sequence);
        PurchaseEntryId = purchaseEntryId;
        Amount = amount;
        CreatedUtc = nowUtc;
        UserId = userId;
    }

    /// <summary>Tipo de retención.</summary>
    public WithholdingVoucherKind Kind { get; private set; }

    /// <summary>
    /// Número legible de la constancia: año y mes de la retención ("AAAAMM") seguidos del
    /// consecutivo a 8 dígitos.
    /// </summary>
    public string Number { get; private set; }

    /// <summary>
    /// Consecutivo del tipo de constancia, corrido y sin reiniciar.
    /// </summary>
    public long Sequence { get; private set; }
        public DateOnly IssuedOn { get; private set; }
    public Guid PurchaseEntryId { get; private set; }
    public decimal Amount { get; private set; }
    public DateTime CreatedUtc { get; private set; }
    public Guid UserId { get; private set; }

    /// <summary>
    /// Compone el número mostrado: el año y mes de la fecha de retención y, a ocho dígitos,
    /// el consecutivo.
    /// </summary>
    public static string Format(DateOnly issuedOn, long sequence)
        => $"{issuedOn:yyyyMM}{sequence % 100_000_000:D8}";

    /// <summary>
    /// Ajusta el monto de la constancia.
    /// </summary>
    public void UpdateAmount(decimal amount) => Amount = amount;
}
