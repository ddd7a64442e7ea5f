/*
 * Records one payroll event for an employee in a period given by year, month and half. The
 * constructor fixes the identity and the kind, then calls Update, which reads the kind's numeric
 * value to decide which of quantity, amount and dates apply. Update clears the fields that do not
 * apply. Every check runs before any property is assigned, so bad input leaves the novelty
 * unchanged.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Payroll;

/// <summary>
/// Lo que pasó en una quincena y modifica la nómina: horas, incapacidades, licencias,
/// anticipos y descuentos. Cada una alimenta un concepto del cálculo.
/// </summary>
public class PayrollNovelty : Entity
{
    public PayrollNovelty(Guid employeeId, int year, int month, int half, NoveltyKind kind,
        decimal quantity, decimal amount, DateOnly? from, DateOnly? to, int priorDays,
        string? notes, Guid userId)
    {
        EmployeeId = employeeId;
        Year = year;
        Month = month;
        Half = half;
        Kind = kind;
        UserId = userId;
        Update(quantity, amount, from, to, priorDays, notes);
    }

    private PayrollNovelty()
    {
    }

    public Guid EmployeeId { get; private set; }
    public int Year { get; private set; }
    public int Month { get; private set; }
    public int Half { get; private set; }
    public NoveltyKind Kind { get; private set; }

    /// <summary>Horas, cuando lo es.</summary>
    public decimal Quantity { get; private set; }

    /// <summary>Valor, para anticipos, bonificaciones y descuentos.</summary>
    public decimal Amount { get; private set; }

    public DateOnly? From { get; private set; }
    public DateOnly? To { get; private set; }

    /// <summary>Días de la incapacidad que paga el empleador (1 a 2 en general).</summary>
    public int PriorDays { get; private set; }

    public string? Notes { get; private set; }
    public Guid UserId { get; private set; }

    /// <summary>
    /// Kinds are grouped by numeric value: below 20 are hours, 20 to 29 are absences, 40 and up are
    /// money, and 50 and up are deductions, which also count as money. Values 30 to 39 fall in none
    /// of these groups and are treated as days in Update.
    /// </summary>
    public static bool IsHours(NoveltyKind k) => (int)k < 20;
    public static bool IsAbsence(NoveltyKind k) => (int)k is >= 20 and < 30;
    public static bool IsMoney(NoveltyKind k) => (int)k >= 40;
    public static bool IsDeduction(NoveltyKind k) => (int)k >= 50;

    public void Update(decimal quantity, decimal amount, DateOnly? from, DateOnly? to,
        int priorDays, string? notes)
    {
        if (IsAbsence(Kind))
        {
            if (from is null || to is null || to < from)
                throw new DomainException("novelty.dates", "Indique desde y hasta qué día.");
            // Days are counted with both ends included, so from the 3rd to the 5th gives 3. Any
            // quantity or amount passed in is ignored.
            quantity = to.Value.DayNumber - from.Value.DayNumber + 1;
            amount = 0;
        }
        else if (IsMoney(Kind))
        {
            // A money kind needs a positive amount; its quantity and dates are dropped.
            if (amount <= 0) throw new DomainException("novelty.amount", "Indique el valor.");
            quantity = 0;
            from = to = null;
        }
        else
        {
            // The remaining kinds need a positive quantity. Only hour kinds are capped at 200, so
            // day kinds from 30 to 39 have no upper limit.
            if (quantity <= 0)
                throw new DomainException("novelty.quantity",
                    IsHours(Kind) ? "Indique las horas." : "Indique los días.");
            if (IsHours(Kind) && quantity > 200)
                throw new DomainException("novelty.quantity", "Revise las horas: son demasiadas para un periodo.");
            amount = 0;
            from = to = null;
        }
        if (priorDays < 0) throw new DomainException("novelty.prior", "Los días anteriores no pueden ser negativos.");
        Quantity = quantity;
        Amount = amount;
        From = from;
        To = to;
        // Prior days are checked for every kind, but they are kept only for SickLeave and
        // WorkAccident; every other kind stores 0.
        PriorDays = Kind is NoveltyKind.SickLeave or NoveltyKind.WorkAccident ? priorDays : 0;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
    }
}
