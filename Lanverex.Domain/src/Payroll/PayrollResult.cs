/*
 * Holds what one payroll calculation yields: concept lines, employer contributions, provisions and
 * applied recurring amounts. Each total is summed from Concepts whenever it is read, and
 * PayrollConcepts.IsDeduction decides whether a line counts as earning or deduction.
 */
namespace Lanverex.Domain.Payroll;

public sealed record ConceptAmount(
    PayrollConcept Concept, string Detail,
    decimal Quantity, decimal Amount,
    Guid? SourceId = null);

public sealed record PayrollResult(
    int Days,
    IReadOnlyList<ConceptAmount> Concepts,
    decimal Ibc,
    decimal EmployerHealth,
    decimal EmployerPension,
    decimal Arl,
    decimal FamilyFund,
    decimal Icbf,
    decimal Sena,
    decimal ProvisionPremium,
    decimal ProvisionSeverance,
    decimal ProvisionInterest,
    decimal ProvisionVacation,
    IReadOnlyList<(Guid ConceptId, decimal AmountApplied)> RecurringApplied)
{
    /// <summary>
    /// Each total re-enumerates Concepts on every read; an empty list gives 0.
    /// </summary>
    public decimal Earnings => Concepts.Where(c => !PayrollConcepts.IsDeduction(c.Concept))
                                        .Sum(c => c.Amount);
    public decimal Deductions => Concepts.Where(c => PayrollConcepts.IsDeduction(c.Concept))
                                          .Sum(c => c.Amount);
    /// <summary>
    /// Example: a 1000 earning line and an 80 deduction line give Net 920.
    /// </summary>
    public decimal Net => Earnings - Deductions;

    public decimal LaborIncome => Earnings;
    /// <summary>
    /// Only Health and Pension lines count here, so Solidarity is kept separate.
    /// </summary>
    public decimal Mandatory => Concepts.Where(c => c.Concept is PayrollConcept.Health or
                                                              PayrollConcept.Pension)
                                         .Sum(c => c.Amount);
    public decimal Solidarity => Concepts.Where(c => c.Concept == PayrollConcept.Solidarity)
                                          .Sum(c => c.Amount);
    public decimal Withholding => Concepts.Where(c => c.Concept == PayrollConcept.Withholding)
                                           .Sum(c => c.Amount);

    /// <summary>
    /// Every employer, IBC and provision figure is zero, and no recurring concepts are recorded.
    /// </summary>
    public static PayrollResult Only(IReadOnlyList<ConceptAmount> concepts, int days) =>
        new(days, concepts, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m,
            Array.Empty<(Guid, decimal)>());
}
