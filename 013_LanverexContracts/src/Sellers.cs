namespace Lanverex.Contracts;

public enum PersonType
{
    Natural = 1,
    Company = 2,
}

/// <summary>
/// A positional record with long runs of neighbouring string? parameters. Reordering two of them
/// still compiles and silently swaps values in every positional call.
/// </summary>
public sealed record SellerDto(
    Guid Id,
    string Code,
    string FullName,
    decimal CommissionPercent,
    bool AppliesToPayroll,
    Guid? EmployeeId,
    Guid? DocumentTypeId,
    string? Document,
    Guid? CityId,
    string? CityName,
    bool IsClient,
    bool IsSupplier,
    PersonType PersonType,
    string? TradeName,
    string? FirstSurname,
    string? SecondSurname,
    string? FirstName,
    string? OtherNames,
    string? Address,
    string? Email,
    string? Phone,
    int PriceLevel,
    bool IsActive,
    IReadOnlyList<CustomerContactDto> Contacts,
    IReadOnlyList<CustomerBranchDto> Branches);

/// <summary>
/// Mirrors SellerDto minus Id and CityName. Keep the two parameter lists in step when adding
/// fields.
/// </summary>
public sealed record SaveSellerRequest(
    string Code,
    string FullName,
    decimal CommissionPercent,
    bool AppliesToPayroll,
    Guid? EmployeeId,
    Guid? DocumentTypeId,
    string? Document,
    Guid? CityId,
    bool IsClient,
    bool IsSupplier,
    PersonType PersonType,
    string? TradeName,
    string? FirstSurname,
    string? SecondSurname,
    string? FirstName,
    string? OtherNames,
    string? Address,
    string? Email,
    string? Phone,
    int PriceLevel,
    bool IsActive,
    IReadOnlyList<CustomerContactDto> Contacts,
    IReadOnlyList<CustomerBranchDto> Branches);

/// <summary>
/// Lacks the seller's CommissionPercent, CityName, IsClient, IsSupplier, PriceLevel and Branches,
/// so a seller does not map onto it field for field.
/// </summary>
public sealed record WaiterDto(
    Guid Id,
    string Code,
    string FullName,
    bool AppliesToPayroll,
    Guid? EmployeeId,
    Guid? DocumentTypeId,
    string? Document,
    Guid? CityId,
    PersonType PersonType,
    string? TradeName,
    string? FirstSurname,
    string? SecondSurname,
    string? FirstName,
    string? OtherNames,
    string? Address,
    string? Email,
    string? Phone,
    bool IsActive,
    IReadOnlyList<CustomerContactDto> Contacts);

public sealed record SaveWaiterRequest(
    string Code,
    string FullName,
    bool AppliesToPayroll,
    Guid? EmployeeId,
    Guid? DocumentTypeId,
    string? Document,
    Guid? CityId,
    PersonType PersonType,
    string? TradeName,
    string? FirstSurname,
    string? SecondSurname,
    string? FirstName,
    string? OtherNames,
    string? Address,
    string? Email,
    string? Phone,
    bool IsActive,
    IReadOnlyList<CustomerContactDto> Contacts);

public enum CustomerKind
{
    Person = 1,
    Company = 2,
    FinalConsumer = 3,
}

/// <summary>
/// Values sit in bands: 1–7 overtime and surcharges, 20–30 leave and absence, the 40s pay
/// additions, the 50s deductions.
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
/// Only BranchId is required. WarehouseId and CashRegisterId may be null.
/// </summary>
public sealed record SellerBranchAssignment(Guid BranchId, Guid? WarehouseId, Guid? CashRegisterId);

/// <summary>
/// Same shape as WaiterModeDto but a separate type. SellerModeUpdate carries every one of these
/// fields as nullable.
/// </summary>
public sealed record SellerModeDto(SellerModeKind Mode, bool ChangeBetweenSales, bool OnePerRegister, decimal VolumeDiscountPercent);
