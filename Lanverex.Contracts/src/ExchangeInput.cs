/*
 * Exchange against an original sale, with reason, returned lines and optional authorization id.
 */
namespace Lanverex.Contracts;

public sealed record ExchangeInput(
    Guid OriginalSaleId,
    string Reason,
    IReadOnlyList<ReturnLineInput> Lines,
    Guid? AuthorizationId = null);
