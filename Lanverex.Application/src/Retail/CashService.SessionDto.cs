/*
 * Turns a domain cash session into its transfer object, taking the register's display name from a
 * list of registers passed in.
 */
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;
using Lanverex.Reporting;

namespace Lanverex.Application.Retail;

public sealed partial class CashService
{
    /// <summary>
    /// The register name is the first register whose id matches the session's, or an empty string
    /// if none does. Each count is converted by a ToDto overload into a new list.
    /// </summary>
    public static CashSessionDto ToDto(Domain.Cash.CashSession s, IEnumerable<CashRegister> registers)
        => new(s.Id, s.RegisterId, registers.FirstOrDefault(r => r.Id == s.RegisterId)?.Name ?? "", s.IsOpen,
            s.OpenedByName, s.OpenedUtc, s.OpeningAmount, s.ClosedByName, s.ClosedUtc, s.ZNumber,
            s.Counts.Select(ToDto).ToList(),
            s.FiscalZNumber, s.FiscalMachineSerial);
}
