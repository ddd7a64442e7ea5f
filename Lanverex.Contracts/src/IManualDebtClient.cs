using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>Saldo manual (mostrador): la deuda se anota al crear, sin artículos.</summary>
public interface IManualDebtClient
{
    /// <summary>
    /// kind is passed separately from the request body.
    /// </summary>
    Task<ManualDebtDto> CreateManualDebtAsync(ManualDebtKind kind, CreateManualDebtRequest request, CancellationToken ct = default);

    /// <summary>
    /// The debt is looked up by its number string, not a Guid.
    /// </summary>
    Task<ManualDebtDto> GetManualDebtAsync(string number, CancellationToken ct = default);
}
