/*
 * Enums for an employee's contract type and how the employee is paid.
 */
namespace Lanverex.Contracts;

public enum EmployeeContract
{
    Indefinite = 1,
    FixedTerm = 2,
    WorkOrLabor = 3,
    Apprenticeship = 4,
    Internship = 5
}

public enum EmployeePayMethod
{
    Cash = 1,
    Transfer = 2
}
