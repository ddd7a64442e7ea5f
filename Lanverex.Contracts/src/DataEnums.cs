/*
 * Enums for data request kinds and the groups a data reset can target, both starting at 1, so zero
 * names no member.
 */
namespace Lanverex.Contracts;

public enum DataRequestType
{
    Query = 1,
    Complaint = 2,
    Update = 3,
    Deletion = 4,
    Revocation = 5
}

public enum DataResetGroup
{
    Sales = 1,
    Purchases = 2,
    InventoryZero = 3,
    Products = 4,
    Customers = 5,
    Suppliers = 6,
    Payroll = 7,
    Employees = 8,
    Accounting = 9
}
