/*
 * Register details and the request that opens a session on a register with an opening amount.
 */
using System;

namespace Lanverex.Contracts
{
    public sealed record RegisterDto(
        Guid Id,
        string Code,
        string Name,
        Guid BranchId,
        string? BranchName = null,
        FiscalChannelKind FiscalChannel = FiscalChannelKind.None)
    {
        /// <summary>
        /// Only the FiscalPrinter channel makes this true, so the None default gives false.
        /// </summary>
        public bool UsesFiscalPrinter => FiscalChannel == FiscalChannelKind.FiscalPrinter;
    }

    public sealed record OpenSessionRequest(
        Guid RegisterId,
        decimal OpeningAmount,
        Guid? AuthorizationId = null);
}
