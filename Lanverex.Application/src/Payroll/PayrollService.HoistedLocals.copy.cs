// Hoisted copies of local functions, moved out of PayrollService.Termination.cs and left out of the build:
// their closure types (Inline, PayrollSheetBuild) and concepts (Overtime25, EpsEmployer...) are
// found nowhere, and nothing calls them; Code stands in PayrollService.PayslipsAndPila.cs. MinNoveltyDate and
// MaxNoveltyDate stand in PayrollService.PilaLinesAndApproval.cs as RealPeriod and RealPeriodEnd, the names it calls.
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Payroll;

public sealed partial class PayrollService
{
    /// <summary>
    /// Returns an empty string when the id is null, not among the entities, or the entity has no
    /// PilaCode.
    /// </summary>
    private static string Code(Guid? id, ref Inline i) =>
        id is { } g && i.entities.TryGetValue(g, out var e) ? e.PilaCode ?? "" : "";

    /// <summary>
    /// This range test relies on enum order: every overtime concept must be declared between
    /// Overtime25 and OvertimeSundayNight.
    /// </summary>
    internal static bool IsEmployer(PayrollConcept c) =>
        PayrollConcepts.IsSalary(c) || c is >= PayrollConcept.Overtime25 and <= PayrollConcept.OvertimeSundayNight
            or PayrollConcept.EpsEmployer;

    /// <summary>
    /// This relies on enum order: the provision concepts sit between Severance and Bonus.
    /// </summary>
    internal static bool IsProvision(PayrollConcept c) =>
        c is >= PayrollConcept.Severance and <= PayrollConcept.Bonus
            or PayrollConcept.VacationProvision or PayrollConcept.CompensationFund;

    /// <summary>
    /// Adds every line with this concept; gives 0 when there are none.
    /// </summary>
    private static decimal Concept(PayrollConcept c, ref PayrollSheetBuild i) =>
        i.concepts.Where(x => x.Concept == c).Sum(x => x.Amount);
}
