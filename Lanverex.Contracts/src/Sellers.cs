/*
 * Declares enums for person kind, customer kind, payroll novelties, employee relationship and
 * termination reason. It also declares records for a seller's branch assignment and the seller
 * mode.
 */
namespace Lanverex.Contracts;

public enum PersonType
{
    Natural = 1,
    Company = 2,
}

public enum CustomerKind
{
    Person = 1,
    Company = 2,
    FinalConsumer = 3,
}

/// <summary>
/// The numbers are grouped in ranges: 1 to 7, 20 to 27, 30, 40 to 42 and 50 to 51. This leaves gaps
/// such as 28 and 29.
/// </summary>
public enum NoveltyType
{
    ExtraDay = 1,
    ExtraNight = 2,
    NightSurcharge = 3,
    SundaySurcharge = 4,
    SundayExtraDay = 5,
    SundayExtraNight = 6,
    SundayNightSurcharge = 7,
    SickLeave = 20,
    WorkAccident = 21,
    Maternity = 22,
    Paternity = 23,
    PaidLeave = 24,
    UnpaidLeave = 25,
    Suspension = 26,
    Vacation = 27,
    VacationCompensated = 30,
    Commission = 40,
    SalaryBonus = 41,
    NonSalaryBonus = 42,
    Advance = 50,
    OtherDeduction = 51,
}

public enum EmployeeRelationship
{
    Employee = 1,
    Apprentice = 2,
    Daily = 3,
    Contractor = 4,
}

public enum TerminationReason
{
    Resignation = 1,
    JustCause = 2,
    WithoutJustCause = 3,
    ContractEnded = 4,
    MutualAgreement = 5,
}
/// <summary>
/// Only BranchId is required; the warehouse and cash register may be null.
/// </summary>
public sealed record SellerBranchAssignment(Guid BranchId, Guid? WarehouseId, Guid? CashRegisterId);

public sealed record SellerModeDto(SellerModeKind Mode, bool ChangeBetweenSales, bool OnePerRegister, decimal VolumeDiscountPercent);
