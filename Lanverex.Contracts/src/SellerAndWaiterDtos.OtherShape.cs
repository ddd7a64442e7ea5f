/*
 * Carries sellers and waiters as pairs of records: a read shape with its Id, and a save request
 * without it. Seller shapes add commission, client and supplier flags, a price level and branch
 * lists, none of which the waiter shapes have. Both share the person name fields, the document
 * type and number, the city, address, email, phone, active flag and contacts. Each save request
 * mirrors its read record except for the Id and, for sellers, the CityName.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Seller as read back, with CityName next to CityId and both contact and branch lists.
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
/// Takes only CityId, with no city name.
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
/// Waiter as read back: no commission, client or supplier flags, price level or branches, and no
/// CityName.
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

/// <summary>
/// Same fields as WaiterDto minus its Id.
/// </summary>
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
