/*
 * Declares enums for unit of sale, customer status, user login method and voidable document kinds.
 * It also declares an asynchronous client interface that voids one document and lists the voids of
 * a given kind.
 */
namespace Lanverex.Contracts;

/// <summary>Unit of sale.</summary>
public enum SellBy
{
    Unit = 1,
    Weight = 2,
    Measure = 3,
}
public enum CustomerStatus
{
    Active = 1,
    Suspended = 2,
    Inactive = 3,
}

public enum UserLoginMethod
{
    Pin = 0,
    Fingerprint = 1,
    PinOrFingerprint = 2,
}

public enum VoidKind
{
    Adjustment = 1,
    Voucher = 2,
    Production = 3,
    SupplierPayment = 4,
    ManualDebt = 5,
    CashReceipt = 6,
}

public interface IVoidClient
{
    Task<DocumentVoidDto> VoidDocumentAsync(VoidDocumentRequest request, CancellationToken ct = default);
    Task<IReadOnlyList<DocumentVoidDto>> GetVoidsAsync(VoidKind kind, CancellationToken ct = default);
}
