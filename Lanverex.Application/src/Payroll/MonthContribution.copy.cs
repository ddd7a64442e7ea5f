// Second MonthContribution, moved out of PayslipData.cs and left out of the build:
// the one built stands in PayrollService.SocialSecurity.cs.
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Payroll;

// Empleado + días + IBC + descuentos + aportes del patrón +
// el detalle de novedades y conceptos que respalda el IBC.
internal sealed record MonthContribution(Employee Employee, int Days, decimal Ibc,
    decimal Health, decimal Pension, decimal Solidarity, decimal EmployerHealth,
    decimal EmployerPension, decimal Arl, decimal FamilyFund, decimal Icbf, decimal Sena,
    IReadOnlyList<PayrollNovelty> Novelties, IReadOnlyList<PayrollConceptLine> Concepts);
