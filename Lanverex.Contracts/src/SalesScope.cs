/*
 * Record of three optional ids, each defaulting to null.
 */
namespace Lanverex.Contracts;

public sealed record SalesScope(Guid? BranchId = null, Guid? RegisterId = null, Guid? SellerId = null)
{
    /// <summary>
    /// True only when all three ids are null; setting any single id makes it false.
    /// </summary>
    public bool IsAll => BranchId is null && RegisterId is null && SellerId is null;
}
