/*
 * Immutable records for a monthly social security report: contribution totals per entity,
 * contribution breakdowns per employee, and a summary holding both lists with a grand total and
 * warnings.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Record equality compares these values by content, so two entity totals with identical fields are
/// equal.
/// </summary>
public sealed record SocialSecurityEntityTotalDto(SocialEntityKind Kind, string Entity, string Nit, int Employees, decimal Employee, decimal Employer, decimal Total);
public sealed record SocialSecurityEmployeeDto(Guid EmployeeId, string Employee, string Document, int Days, decimal Ibc, string Eps, string Pension, decimal Health, decimal PensionAmount, decimal Solidarity, decimal Arl, decimal FamilyFund, decimal Icbf, decimal Sena, IReadOnlyList<string> Novelties);
public sealed record SocialSecuritySummaryDto(int Year, int Month, IReadOnlyList<SocialSecurityEntityTotalDto> Entities, IReadOnlyList<SocialSecurityEmployeeDto> Employees, decimal Total, IReadOnlyList<string> Warnings);
