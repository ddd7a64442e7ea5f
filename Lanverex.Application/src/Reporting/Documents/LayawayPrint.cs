using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents
{
    /// <summary>Un plan separé.</summary>
    public sealed record LayawayPrint(Layaway Layaway, DocumentFrame Frame);
}
